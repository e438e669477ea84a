using System.Collections.Generic;
using UnityEngine;

namespace Evremex
{
    /// <summary>A foothold trap, modelled in code rather than baked. All
    /// geometry is flat triangles, written double-sided.
    ///
    /// Y is up and the jaw's hinge sits at the origin.</summary>
    internal static class TrapModel
    {
        internal const float JawRadius = 0.22f;

        /// <summary>Height of the hinge above the ground.</summary>
        internal const float HingeY = 0.045f;

        /// <summary>The jaw: a half-ring bar with teeth pointing inward.</summary>
        internal static Mesh Jaw()
        {
            // Builds through B, so every triangle here ends up in the mesh twice, once per
            // winding.
            var b = new B();

            // the bent bar that is the jaw's rim
            const int N = 16;
            // N + 1 points for N segments: i runs 0..N, so the path ends at angle PI and the bar
            // closes the half-ring.
            var path = new Vector3[N + 1];
            for (int i = 0; i <= N; i++)
            {
                // Angles run from 0 to PI, so the bar covers only the +Z half of the circle.
                float a = Mathf.PI * i / N;
                path[i] = new Vector3(JawRadius * Mathf.Cos(a), 0f, JawRadius * Mathf.Sin(a));
            }
            b.Bar(path, 0.022f, 0.020f);

            // the teeth, pointing at the centre
            for (int i = 1; i < N; i += 2)
            {
                // Odd i only, so teeth sit between bar joints: with N = 16 that is 7 teeth, at i =
                // 1, 3, ..., 15.
                float a = Mathf.PI * i / N;
                var at = new Vector3(JawRadius * Mathf.Cos(a), 0.004f, JawRadius * Mathf.Sin(a));
                // Unit vector from the rim toward the hinge at the origin, flattened to the XZ
                // plane.
                var inward = (-new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)));
                var along = new Vector3(-Mathf.Sin(a), 0f, Mathf.Cos(a));
                // Each tooth starts 0.008 inside the rim and is HingeY (0.045) long, so its tip
                // reaches about 0.22 - 0.008 - 0.045 = 0.167 from the hinge.
                b.Tooth(at + inward * 0.008f, along, inward, 0.030f, HingeY);
            }
            return b.Mesh("Evremex_TrapJaw");
        }

        /// <summary>The base - a bar, two runners with their caps, a round pan
        /// and a coiled spring off the end of the bar.</summary>
        internal static Mesh Frame()
        {
            var b = new B();
            // Base parts are placed relative to the hinge height so they keep lining up with the
            // jaw if HingeY changes.
            const float d = HingeY;

            // the bar across the middle
            b.Box(new Vector3(0f, d, 0f), new Vector3(2f * JawRadius + 0.06f, 0.022f, 0.026f),
                Quaternion.identity);

            // two runners, one on each side, each piece set at a slight tilt
            for (int s = -1; s <= 1; s += 2)
            {
                // s is -1 or 1, so the same lines mirror the runner and its cap across X.
                float z = s * (JawRadius + 0.02f);
                // Runner centres are 0.12 out from z, half their 0.24 length, so each runner
                // starts at the edge of the jaw ring.
                b.Box(new Vector3(z + s * 0.12f, d + 0.012f, 0f), new Vector3(0.24f, 0.012f, 0.05f),
                    Quaternion.Euler(0f, 0f, s * -4f));
                b.Box(new Vector3(z + s * 0.12f, d + 0.036f, 0f), new Vector3(0.24f, 0.012f, HingeY),
                    Quaternion.Euler(0f, 0f, s * 6f));
                // the cap that holds the bar end
                b.Box(new Vector3(z + s * 0.245f, d + 0.024f, 0f), new Vector3(0.02f, 0.040f, 0.05f),
                    Quaternion.identity);
            }

            // the round pan in the middle, level with the bar
            const float r = 0.075f;
            float y = d + 0.016f;
            // The pan is 14 wedges from the centre plus a rim strip dropped 0.008 below the top.
            for (int i = 0; i < 14; i++)
            {
                float a0 = 2f * Mathf.PI * i / 14;
                float a1 = 2f * Mathf.PI * (i + 1) / 14;
                var p0 = new Vector3(r * Mathf.Cos(a0), y, r * Mathf.Sin(a0));
                var p1 = new Vector3(r * Mathf.Cos(a1), y, r * Mathf.Sin(a1));
                // Winding is (centre, p1, p0); Tri writes both windings, so the order only decides
                // which copy is the front one.
                b.Tri(new Vector3(0f, y, 0f), p1, p0);
                b.Quad(p0, p1, p1 - Vector3.up * 0.008f, p0 - Vector3.up * 0.008f);
            }

            // the coiled spring, hanging off the end of the bar
            var spring = new Vector3(JawRadius + 0.29f, 0.02f, 0f);

            // Five rings 0.045 apart along X, every other one turned 90 degrees about X, with a
            // small sine wobble in Z so the coil looks uneven.
            for (int c = 0; c < 5; c++)
                b.Torus(spring + new Vector3(c * HingeY, 0f, 0.012f * Mathf.Sin(c * 1.7f)),
                    c % 2 == 0 ? Quaternion.identity : Quaternion.Euler(90f, 0f, 0f), 0.022f, 0.006f);
            return b.Mesh("Evremex_TrapFrame");
        }

        /// <summary>The wooden part: two crossed planks and a pointed stake
        /// standing off to one side.</summary>
        internal static Mesh Wood()
        {
            var b = new B();
            // The two planks differ slightly in height (0.024 against 0.028) and yaw, so their
            // overlapping top faces do not sit in the same plane.
            b.Box(new Vector3(0f, 0.012f, 0f), new Vector3(0.7f, 0.024f, 0.13f), Quaternion.Euler(0f, 8f, 0f));
            b.Box(new Vector3(0f, 0.014f, 0f), new Vector3(0.13f, 0.028f, 0.58f), Quaternion.Euler(0f, -6f, 0f));

            // the stake, leaning a little, with a four-sided point on top
            var stake = new Vector3(0.77f, 0.11f, 0f);
            var lean = Quaternion.Euler(0f, 0f, -8f);
            // The stake is JawRadius (0.22) tall, centred at y 0.11, so its base is at ground
            // level and its top at 0.22 before the lean.
            b.Box(stake, new Vector3(0.05f, JawRadius, 0.05f), lean);
            // The offsets are rotated by lean so the point follows the tilted stake and does not
            // stand upright.
            var top = stake + lean * new Vector3(0f, 0.11f, 0f);
            var tip = top + lean * new Vector3(0f, 0.05f, 0f);
            var rim = new[]
            {
                top + lean * new Vector3(-0.025f, 0f, -0.025f),
                top + lean * new Vector3(0.025f, 0f, -0.025f),
                top + lean * new Vector3(0.025f, 0f, 0.025f),
                top + lean * new Vector3(-0.025f, 0f, 0.025f),
            };
            // Four side triangles to the tip; there is no cap under them because the stake's box
            // already closes that end.
            for (int i = 0; i < 4; i++)
                b.Tri(rim[i], rim[(i + 1) % 4], tip);
            return b.Mesh("Evremex_TrapWood");
        }

        /// <summary>Splashes of blood left on a used trap, always laid out the
        /// same way: higher near the middle, where the jaw closes.</summary>
        internal static Mesh Blood()
        {
            var b = new B();
            // The seed is fixed so the splashes are the same every time; the global Random state
            // is saved and put back so other code using Random is not affected.
            var saved = Random.state;
            Random.InitState(1234);
            for (int n = 0; n < 9; n++)
            {
                var c = Random.insideUnitCircle * 0.2f;
                float rr = Random.Range(0.02f, 0.05f);
                // Splashes near the middle sit at 0.063, above the pan and bar; the others sit at
                // 0.027, on the planks.
                float h = new Vector2(c.x, c.y).magnitude < 0.08f ? 0.063f : 0.027f;
                int sides = 7;
                var centre = new Vector3(c.x, h, c.y);
                for (int i = 0; i < sides; i++)
                {
                    float a0 = Mathf.PI * 2f * i / sides, a1 = Mathf.PI * 2f * (i + 1) / sides;
                    // A radius wobble of 0.7 to 1.0 times rr, offset by n, so each of the nine
                    // splashes gets a different lobed outline.
                    float r0 = rr * (0.7f + 0.3f * Mathf.Sin(a0 * 3f + n));
                    float r1 = rr * (0.7f + 0.3f * Mathf.Sin(a1 * 3f + n));
                    b.Tri(centre,
                        centre + new Vector3(Mathf.Cos(a1) * r1, 0f, Mathf.Sin(a1) * r1),
                        centre + new Vector3(Mathf.Cos(a0) * r0, 0f, Mathf.Sin(a0) * r0));
                }
            }
            Random.state = saved;
            return b.Mesh("Evremex_TrapBlood");
        }

        /// <summary>Collects double-sided triangles and turns them into a mesh.</summary>
        private class B
        {
            public readonly List<Vector3> V = new List<Vector3>();
            public readonly List<Vector2> UV = new List<Vector2>();
            public readonly List<int> T = new List<int>();

            public void Tri(Vector3 a, Vector3 b, Vector3 c)
            {
                // once per side, each side with its own vertices
                for (int side = 0; side < 2; side++)
                {
                    // Each side gets its own copy of the three vertices; if they were shared,
                    // RecalculateNormals would average the two opposite faces into zero-length
                    // normals.
                    int o = V.Count;
                    V.Add(a);
                    V.Add(b);
                    V.Add(c);
                    // Planar UV from (x + z, y) times 3; horizontal faces get stretched strips,
                    // which is accepted for small flat parts.
                    UV.Add(new Vector2(a.x + a.z, a.y) * 3f);
                    UV.Add(new Vector2(b.x + b.z, b.y) * 3f);
                    UV.Add(new Vector2(c.x + c.z, c.y) * 3f);
                    if (side == 0)
                    {
                        T.Add(o);
                        T.Add(o + 1);
                        T.Add(o + 2);
                    }
                    else
                    {
                        // The reversed winding is the back face of the same triangle.
                        T.Add(o);
                        T.Add(o + 2);
                        T.Add(o + 1);
                    }
                }
            }

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Tri(a, b, c);
                Tri(a, c, d);
            }

            public void Box(Vector3 centre, Vector3 size, Quaternion rot)
            {
                var half = size * 0.5f;
                var p = new Vector3[8];
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on X, Y and Z, so p[0] is the (-,-,-)
                    // corner and p[7] is the (+,+,+) corner.
                    p[i] = centre + rot * new Vector3(
                        (i & 1) == 0 ? -half.x : half.x,
                        (i & 2) == 0 ? -half.y : half.y,
                        (i & 4) == 0 ? -half.z : half.z);
                }
                // Corner order on each face only sets which copy faces outward; Tri writes both
                // sides anyway.
                Quad(p[0], p[1], p[3], p[2]);
                Quad(p[4], p[6], p[7], p[5]);
                Quad(p[0], p[4], p[5], p[1]);
                Quad(p[2], p[3], p[7], p[6]);
                Quad(p[0], p[2], p[6], p[4]);
                Quad(p[1], p[5], p[7], p[3]);
            }

            /// <summary>A bar of square section following the path.</summary>
            public void Bar(Vector3[] path, float w, float h)
            {
                // A path of k points gives k - 1 segments, each with its own four sides and no end
                // caps; a path with fewer than two points draws nothing.
                for (int i = 0; i < path.Length - 1; i++)
                {
                    var from = path[i];
                    var to = path[i + 1];
                    var dir = (to - from).normalized;
                    // The side vector comes from world up, so the path must not run straight up or
                    // down: Cross would give zero and the bar would collapse.
                    var side = Vector3.Cross(Vector3.up, dir).normalized * (w * 0.5f);
                    var up = Vector3.up * (h * 0.5f);
                    var s0 = new[] { from - side - up, from + side - up, from + side + up, from - side + up };
                    var s1 = new[] { to - side - up, to + side - up, to + side + up, to - side + up };
                    for (int k = 0; k < 4; k++)
                        Quad(s0[k], s0[(k + 1) % 4], s1[(k + 1) % 4], s1[k]);
                }
            }

            /// <summary>A three-sided spike from <paramref name="at"/> along <paramref name="dir"/>.</summary>
            public void Tooth(Vector3 at, Vector3 along, Vector3 dir, float width, float length)
            {
                var a = at - along * (width * 0.5f);
                var b = at + along * (width * 0.5f);
                var c = at + Vector3.up * (width * 0.6f);
                // The tip is raised 0.15 of the width so the spike tilts slightly upward.
                var tip = at + dir * length + Vector3.up * (width * 0.15f);
                Tri(a, b, tip);
                Tri(b, c, tip);
                Tri(c, a, tip);
                Tri(a, b, c);
            }

            /// <summary>
            /// An n by m grid of quads; index n or m wraps to angle 2*PI, which is the same point
            /// as index 0, so the ring closes.
            /// </summary>
            public void Torus(Vector3 centre, Quaternion rot, float r, float tube, int n = 10, int m = 6)
            {
                for (int i = 0; i < n; i++)
                {
                    for (int j = 0; j < m; j++)
                    {
                        Quad(TorusPoint(centre, rot, r, tube, n, m, i, j),
                            TorusPoint(centre, rot, r, tube, n, m, i + 1, j),
                            TorusPoint(centre, rot, r, tube, n, m, i + 1, j + 1),
                            TorusPoint(centre, rot, r, tube, n, m, i, j + 1));
                    }
                }
            }

            private static Vector3 TorusPoint(Vector3 centre, Quaternion rot, float r, float tube, int n, int m, int ii, int jj)
            {
                float around = ii * Mathf.PI * 2f / n;
                float across = jj * Mathf.PI * 2f / m;
                var radial = new Vector3(Mathf.Cos(around), 0f, Mathf.Sin(around));
                return centre + rot * (radial * (r + tube * Mathf.Cos(across)) + Vector3.up * (tube * Mathf.Sin(across)));
            }

            public Mesh Mesh(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(V);
                mesh.SetUVs(0, UV);
                mesh.SetTriangles(T, 0);
                // Normals are computed only after both windings are in, and each copy has its own
                // vertices, so each side is lit separately.
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                return mesh;
            }
        }
    }
}
