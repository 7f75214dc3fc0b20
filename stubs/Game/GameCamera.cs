// Stand-in for the game's third-person camera (GameCamera): each late update it zooms by the
// mouse wheel (outside place mode) and sits behind the local player's eye along the look
// direction, m_distance away. LateUpdate -> UpdateCamera(dt) -> GetCameraPosition(dt, out, out).
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>The view camera. Because it stands on the line through the eye along the look
/// direction, its forward ray passes through whatever the player looks at.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    internal static bool s_freeFly;

    private float m_distance = 4f;
    public float m_minDistance = 1f;
    public float m_maxDistance = 8f;
    public float m_zoomSens = 10f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    private void LateUpdate() { UpdateCamera(Time.deltaTime); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        // The wheel zooms unless the player is placing (there it turns the piece) or in a window.
        if (player != null && !player.InPlaceMode() && ZCursor.LockState == CursorLockMode.Locked && !Hud.InRadial())
            m_distance = Mathf.Clamp(m_distance - ZInput.GetMouseScrollWheel() * m_zoomSens, m_minDistance, m_maxDistance);
        GetCameraPosition(dt, out Vector3 position, out Quaternion rotation);
        transform.position = position;
        transform.rotation = rotation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetCameraPosition(float dt, out Vector3 pos, out Quaternion rot)
    {
        Player player = Player.m_localPlayer;
        if (player == null) { pos = transform.position; rot = transform.rotation; return; }
        Vector3 look = player.GetLookDir();
        rot = Quaternion.LookRotation(look);
        pos = player.GetEyePoint() - look * m_distance;
    }

    /// <summary>Puts the camera where this frame's late update would (driver aiming, no wheel).</summary>
    internal void Snap()
    {
        GetCameraPosition(0f, out Vector3 position, out Quaternion rotation);
        transform.position = position;
        transform.rotation = rotation;
    }

    public static bool InFreeFly() => s_freeFly;
}
