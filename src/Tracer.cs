using UnityEngine;

namespace ShotgunPlus;

/// <summary>
/// One pellet's streak: a <see cref="LineRenderer"/> on its own <see cref="GameObject"/>.
///
/// It flies from the muzzle at a fixed <see cref="Speed"/>, a streak of at most <see cref="Length"/>,
/// and disappears once its tail reaches the point the ray stopped at.
/// </summary>
internal class Tracer : MonoBehaviour
{
    private LineRenderer line;
    private Vector3 from;
    private Vector3 dir;
    private float dist;
    private float travelled;

    private const float Speed = 300f;
    private const float Length = 4f;
    private const float Width = 0.02f;

    /// <summary>
    /// Starts a streak from <paramref name="from"/> to <paramref name="to"/> drawn with
    /// <paramref name="mat"/>.
    /// </summary>
    internal static void Spawn(Vector3 from, Vector3 to, Material mat)
    {
        GameObject holder = new GameObject("ShotgunPlus Streak");
        Tracer t = holder.AddComponent<Tracer>();
        t.from = from;
        t.dist = Vector3.Distance(from, to);
        // Callers only spawn streaks longer than a metre, so dist is never zero here.
        t.dir = (to - from) / t.dist;

        t.line = holder.AddComponent<LineRenderer>();
        t.line.useWorldSpace = true;
        t.line.positionCount = 2;
        t.line.sharedMaterial = mat;
        t.line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        t.line.receiveShadows = false;
        // Thinner at the tail than at the head.
        t.line.startWidth = Width * 0.4f;
        t.line.endWidth = Width;
        // Both ends start at the muzzle, so nothing shows until the first Update.
        t.line.SetPosition(0, from);
        t.line.SetPosition(1, from);

        // A backstop only: Update normally ends a full 30 m streak after about (30 + 4) / 300 =
        // 0.11 s.
        Destroy(holder, 1f);
    }

    private void Update()
    {
        travelled += Speed * Time.deltaTime;
        float head = Mathf.Min(travelled, dist);
        // The tail stays at the start until the head has gone 4 m. Once the head stops at dist,
        // the tail catches up, and the streak ends when they meet.
        float tail = Mathf.Clamp(travelled - Length, 0f, dist);
        if (tail >= dist)
        {
            Destroy(gameObject);
            return;
        }
        line.SetPosition(0, from + dir * tail);
        line.SetPosition(1, from + dir * head);
    }
}
