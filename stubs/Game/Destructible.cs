// Stands in for the game's damage side: HitData (one hit, its damage by type and its attacker),
// Destructible (a breakable object whose Damage(HitData hit) the mod patches), DestructibleType,
// and Pickable (a thing picked by hand, e.g. a berry bush, that drops its item).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>What kind of thing a Destructible is (flags: weapons may aim at several).</summary>
[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

/// <summary>One hit: damage by type, the tool's tier, where it landed and who dealt it.</summary>
public class HitData
{
    public DamageTypes m_damage;
    public int m_toolTier;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;

    /// <summary>Damage amounts by type; m_damage is untyped and no modifier changes it.</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    /// <summary>How a target takes one damage type.</summary>
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    /// <summary>A target's modifier per damage type; m_nonPlayer applies on top to hits not dealt by a player.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_nonPlayer;

        public static float Factor(DamageModifier modifier) => modifier switch
        {
            DamageModifier.Resistant => 0.5f, DamageModifier.Weak => 1.5f, DamageModifier.Immune => 0f, DamageModifier.Ignore => 0f,
            DamageModifier.VeryResistant => 0.25f, DamageModifier.VeryWeak => 2f, _ => 1f,
        };

        /// <summary>The total a hit deals to a target with these modifiers.</summary>
        public float Apply(DamageTypes d, bool byPlayer)
        {
            float total = d.m_damage + d.m_blunt * Factor(m_blunt) + d.m_slash * Factor(m_slash) + d.m_pierce * Factor(m_pierce)
                + d.m_chop * Factor(m_chop) + d.m_pickaxe * Factor(m_pickaxe) + d.m_fire * Factor(m_fire) + d.m_frost * Factor(m_frost)
                + d.m_lightning * Factor(m_lightning) + d.m_poison * Factor(m_poison) + d.m_spirit * Factor(m_spirit);
            return byPlayer ? total : total * Factor(m_nonPlayer);
        }
    }
}

/// <summary>A breakable object: hits lower its health (kept in the ZDO); at zero it breaks,
/// leaving what it spawns when destroyed.</summary>
public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 1f;
    public HitData.DamageModifiers m_damages;
    /// <summary>Weaker tools do nothing.</summary>
    public int m_minToolTier;
    public GameObject m_spawnWhenDamaged;
    public GameObject m_spawnWhenDestroyed;
    public bool m_autoCreateFragments;
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_destroyedEffect = new EffectList();

    private ZNetView m_nview;
    private float m_healthLeft = float.NaN;
    private bool m_broken;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    /// <summary>Harmony target (the mod's ward check on earth blocks may drop the hit).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_broken || hit == null || (m_nview != null && !m_nview.IsValid()) || hit.m_toolTier < m_minToolTier) return;
        float dealt = m_damages.Apply(hit.m_damage, hit.GetAttacker() is Player);
        if (dealt <= 0f) return;
        m_hitEffect?.Create(hit.m_point, Quaternion.identity, transform);
        if (m_spawnWhenDamaged != null) Instantiate(m_spawnWhenDamaged, transform.position, transform.rotation);
        float health = GetHealth() - dealt;
        if (m_nview != null) m_nview.GetZDO().Set(ZDOVars.s_health, health); else m_healthLeft = health;
        if (health <= 0f) Break();
    }

    public float GetHealth()
    {
        if (m_nview != null && m_nview.IsValid()) return m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);
        return float.IsNaN(m_healthLeft) ? m_health : m_healthLeft;
    }

    private void Break()
    {
        m_broken = true;
        m_destroyedEffect?.Create(transform.position, transform.rotation);
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        if (m_nview != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else Destroy(gameObject);
    }
}

/// <summary>Something picked by hand: picking drops its item beside it once.</summary>
public class Pickable : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public string m_overrideName = "";

    private ZNetView m_nview;
    private bool m_picked;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private bool Picked => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_picked) : m_picked;

    public bool CanBePicked() => m_itemPrefab != null && !Picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked()) return false;
        GameObject drop = Instantiate(m_itemPrefab, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        ItemDrop item = drop.GetComponent<ItemDrop>();
        if (item != null) item.m_itemData.m_stack = m_amount;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_picked, true); else m_picked = true;
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public string GetHoverName() => m_overrideName.Length > 0 ? m_overrideName : m_itemPrefab != null ? m_itemPrefab.name : name;
    public string GetHoverText() => Picked ? GetHoverName() : GetHoverName() + "\n[Use] Pick";
}
