// Stand-in for the game's small character-side types: the hover/interact interfaces, the
// networked animator parameters (ZSyncAnimation), the animation-event component that receives
// the animator's IK pass (CharacterAnimEvent), the attack data (Attack), and the vehicle
// markers (Ship, Vagon).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Something that names itself when the crosshair is on it.</summary>
public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

/// <summary>Something the player can use (the Use key) or use an item on.</summary>
public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

/// <summary>Animator parameters as the game syncs them; kept by name hash.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    internal readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    internal readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();

    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetFloat(int hash, float value) => _floats[hash] = value;
    public void SetBool(int hash, bool value) => _bools[hash] = value;
    internal float GetFloat(string name) => _floats.TryGetValue(GetHash(name), out float v) ? v : 0f;
    internal bool GetBool(string name) => _bools.TryGetValue(GetHash(name), out bool v) && v;
}

/// <summary>Sits next to the character's Animator and receives its IK pass. The game's own pass
/// plants the feet on the ground under them while the character stands; in the air it lets go.</summary>
public class CharacterAnimEvent : MonoBehaviour
{
    private static readonly RaycastHit[] _hits = new RaycastHit[16];
    private static int _groundMask;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnAnimatorIK(int layerIndex)
    {
        Animator animator = GetComponent<Animator>();
        Character character = GetComponentInParent<Character>();
        if (layerIndex != 0 || animator == null || character == null) return;
        if (_groundMask == 0) _groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
        bool standing = character.IsOnGround();
        foreach (var (goal, bone) in new[] { (AvatarIKGoal.LeftFoot, HumanBodyBones.LeftFoot), (AvatarIKGoal.RightFoot, HumanBodyBones.RightFoot) })
        {
            Transform foot = animator.GetBoneTransform(bone);
            float weight = 0f;
            if (standing && foot != null)
            {
                // The nearest ground within half a metre of the foot, the character itself excluded.
                float best = float.MaxValue;
                int count = Physics.RaycastNonAlloc(foot.position + Vector3.up * 0.5f, Vector3.down, _hits, 1f, _groundMask, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count && i < _hits.Length; i++)
                    if (_hits[i].collider != null && !_hits[i].collider.transform.IsChildOf(character.transform) && _hits[i].distance < best)
                    {
                        best = _hits[i].distance;
                        animator.SetIKPosition(goal, _hits[i].point);
                        weight = 1f;
                    }
            }
            animator.SetIKPositionWeight(goal, weight);
        }
    }
}

/// <summary>One attack of a weapon: its animation (empty = no attack) and stamina cost.</summary>
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 2f;
    private static readonly System.Random _random = new System.Random(1);

    /// <summary>Places a terrain tool's effect where a hit met the ground: the prefab's copy
    /// there (its TerrainOp does the work as it wakes). Null when there is nothing to place.</summary>
    public static GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab, Character character, float attackDamageFactor,
        ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, bool randomRotation)
    {
        if (prefab == null) return null;
        Quaternion rotation = randomRotation ? Quaternion.Euler(0f, (float)_random.NextDouble() * 360f, 0f) : Quaternion.identity;
        return Object.Instantiate(prefab, hitPoint, rotation);
    }
}

/// <summary>A boat; the mod only asks whether a collider belongs to one.</summary>
public class Ship : MonoBehaviour { }

/// <summary>A cart; the mod only asks whether a collider belongs to one.</summary>
public class Vagon : MonoBehaviour { }
