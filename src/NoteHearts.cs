/*
 * Builds a decorative UI mesh of rotated, semi-transparent hearts placed by fractions of the rect,
 * plus a feathered thread traced through a chain of cubic Bézier segments. OnPopulateMesh walks
 * the Layout table to fan-fill each heart, then samples Cord along the Thread control points and
 * lays four vertices across the thread per sample. Position turns every top-down fractional point
 * into rect coordinates. Both parts are multiplied by the graphic's color, so changing it tints
 * and fades the whole pattern.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BonkTogether
{
    // Draws scattered hearts joined by a thin thread.
    internal sealed class NoteHearts : MaskableGraphic
    {
        /// <summary>
        /// Samples per Bézier segment; OnPopulateMesh and Cord both divide sample indices by it, so
        /// the two must agree.
        /// </summary>
        const int CurveSteps = 32;
        /// <summary>
        /// Each entry is one heart: x and y are fractions of the rect width and height with y
        /// counted down from the top, z is the size as a fraction of the rect height, and w is the
        /// rotation in degrees.
        /// </summary>
        static readonly Vector4[] Layout =
        {
            new Vector4(.045f, .120f, .200f, -18), new Vector4(.100f, .250f, .110f, 17),
            new Vector4(.150f, .080f, .080f, -14), new Vector4(.220f, .120f, .048f, 13),
            new Vector4(.290f, .100f, .090f, -19), new Vector4(.340f, .200f, .150f, 24),
            new Vector4(.380f, .260f, .085f, -17), new Vector4(.410f, .080f, .100f, 18),
            new Vector4(.460f, .220f, .075f, -24), new Vector4(.550f, .120f, .075f, -15),
            new Vector4(.620f, .070f, .080f, 17), new Vector4(.580f, .270f, .050f, -21),
            new Vector4(.720f, .070f, .047f, 12), new Vector4(.680f, .260f, .140f, -25),
            new Vector4(.720f, .180f, .055f, 18), new Vector4(.790f, .180f, .170f, -19),
            new Vector4(.830f, .090f, .070f, 23), new Vector4(.860f, .300f, .075f, -14),
            new Vector4(.910f, .230f, .160f, 24), new Vector4(.960f, .130f, .055f, -28),
            new Vector4(.980f, .350f, .110f, -15), new Vector4(.020f, .340f, .055f, -18),
            new Vector4(.170f, .300f, .060f, 12), new Vector4(.130f, .460f, .065f, 18),
            new Vector4(.030f, .540f, .100f, 19), new Vector4(.070f, .730f, .160f, -21),
            new Vector4(.080f, .920f, .100f, -12), new Vector4(.140f, .680f, .055f, -17),
            new Vector4(.180f, .610f, .120f, 16), new Vector4(.230f, .860f, .080f, -26),
            new Vector4(.290f, .720f, .080f, -17), new Vector4(.270f, .910f, .050f, 24),
            new Vector4(.320f, .890f, .110f, 14), new Vector4(.360f, .760f, .075f, -23),
            new Vector4(.400f, .880f, .060f, 16), new Vector4(.470f, .880f, .080f, -20),
            new Vector4(.520f, .790f, .060f, 19), new Vector4(.560f, .740f, .035f, -17),
            new Vector4(.550f, .980f, .060f, 14), new Vector4(.620f, .880f, .090f, -23),
            new Vector4(.680f, .780f, .150f, 18), new Vector4(.710f, .890f, .085f, -21),
            new Vector4(.740f, .950f, .050f, 17), new Vector4(.780f, .830f, .070f, -22),
            new Vector4(.830f, .740f, .065f, 14), new Vector4(.850f, .590f, .110f, 21),
            new Vector4(.900f, .890f, .130f, -17), new Vector4(.960f, .820f, .170f, 24),
            new Vector4(.990f, .950f, .100f, -19), new Vector4(.970f, .620f, .060f, 18),
            new Vector4(.890f, .410f, .035f, -22), new Vector4(.890f, .480f, .050f, 19),
            new Vector4(.020f, .950f, .035f, -19),
        };
        /// <summary>
        /// Control points in the same top-down fractional space; neighbouring cubic segments share
        /// an end point, so points 0..3, 3..6 and so on form the segments, seven in all from 22
        /// points.
        /// </summary>
        static readonly Vector2[] Thread =
        {
            new Vector2(-.020f,.460f), new Vector2(.030f,.330f), new Vector2(.080f,.360f),
            new Vector2(.140f,.380f), new Vector2(.200f,.400f), new Vector2(.220f,.150f),
            new Vector2(.170f,.170f), new Vector2(.100f,.180f), new Vector2(.130f,.370f),
            new Vector2(.160f,.460f), new Vector2(.220f,.640f), new Vector2(.220f,.730f),
            new Vector2(.330f,.730f), new Vector2(.440f,.730f), new Vector2(.480f,.880f),
            new Vector2(.560f,.830f), new Vector2(.650f,.780f), new Vector2(.700f,.660f),
            new Vector2(.800f,.650f), new Vector2(.930f,.640f), new Vector2(.920f,.460f),
            new Vector2(1.020f,.480f),
        };

        static Vector2 Position(Rect rect, Vector2 p)
        {
            // Flips y so 0 is the top edge: with xMin -100, width 200, yMax 50 and height 100, the
            // fraction (0.5, 0.25) lands at (0, 25).
            return new Vector2(rect.xMin + p.x * rect.width, rect.yMax - p.y * rect.height);
        }

        static Vector2 Cord(int sample)
        {
            // The segment is clamped to the last one, so the final sample 224 maps to segment 6
            // with amount 1 and returns the last control point instead of reading past the array.
            int segment = Mathf.Min(sample / CurveSteps, (Thread.Length - 1) / 3 - 1), first = segment * 3;
            // amount is the position inside the segment; sample 40 gives segment 1 and amount 8/32
            // = 0.25.
            float amount = (sample - segment * CurveSteps) / (float)CurveSteps, inverse = 1f - amount;

            return inverse * inverse * inverse * Thread[first]
                 + 3 * inverse * inverse * amount * Thread[first + 1]
                 + 3 * inverse * amount * amount * Thread[first + 2]
                 + amount * amount * amount * Thread[first + 3];
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            Rect rect = rectTransform.rect;
            for (int i = 0; i < Layout.Length; i++)
            {
                Vector4 heart = Layout[i];
                Vector2 center = Position(rect, new Vector2(heart.x, heart.y));
                // Size follows the height only, so hearts keep their proportions when the rect's
                // width changes.
                float size = heart.z * rect.height;
                float radians = heart.w * Mathf.Deg2Rad, cos = Mathf.Cos(radians), sin = Mathf.Sin(radians);
                Color fill = i % 3 == 0 ? new Color(.83f,.23f,.28f,.43f)
                           : i % 3 == 1 ? new Color(.94f,.43f,.46f,.31f)
                           : new Color(.94f,.57f,.59f,.24f);
                fill *= color;
                int start = mesh.currentVertCount;
                mesh.AddVert(center, fill, Vector2.zero);
                // 41 ring points: v = 40 repeats t = 2π, which closes the outline without a
                // wraparound index.
                for (int v = 0; v <= 40; v++)
                {
                    float t = v * Mathf.PI * 2 / 40;
                    float x = Mathf.Pow(Mathf.Sin(t),3) * size;
                    // Parametric heart curve scaled by size/16: t = 0 gives y = 5/16 size at the
                    // cleft and t = π gives -17/16 size at the tip, so an unrotated heart points
                    // down.
                    float y = (13*Mathf.Cos(t) - 5*Mathf.Cos(2*t) - 2*Mathf.Cos(3*t) - Mathf.Cos(4*t)) * size / 16f;
                    mesh.AddVert(center + new Vector2(x*cos - y*sin, x*sin + y*cos), fill, Vector2.zero);
                    // Each triangle joins the centre with ring points v - 1 and v, giving forty
                    // triangles per heart.
                    if (v > 0) mesh.AddTriangle(start, start + v, start + v + 1);
                }
            }

            // 22 / 3 * 32 = 224, so the loop's last sample lands exactly on Cord's clamped end
            // point.
            int segments = Thread.Length / 3 * CurveSteps;
            int ribbonStart = mesh.currentVertCount;
            // At rect height 500 the solid core is 3.2 units wide with a 0.8 unit fade on each
            // side.
            float aa = rect.height * .0016f;
            float half = rect.height * .0032f;
            Color line = new Color(.79f,.13f,.18f,.94f) * color, edge = line;
            edge.a = 0;
            for (int i = 0; i <= segments; i++)
            {
                Vector2 m = Position(rect, Cord(i));
                // A central difference gives the direction, clamped to one-sided differences at
                // samples 0 and 224 so the ends still get a normal.
                Vector2 along = Position(rect, Cord(Mathf.Min(segments, i+1))) -
                                Position(rect, Cord(Mathf.Max(0, i-1)));
                Vector2 normal = new Vector2(-along.y, along.x).normalized;
                // The order across the thread is fade, core, core, fade; the triangle indices
                // below rely on it.
                mesh.AddVert(m - normal*(half+aa), edge, Vector2.zero);
                mesh.AddVert(m - normal*half, line, Vector2.zero);
                mesh.AddVert(m + normal*half, line, Vector2.zero);
                mesh.AddVert(m + normal*(half+aa), edge, Vector2.zero);
                if (i > 0)
                {
                    // Each sample adds exactly four vertices, so first - 4 is the same position on
                    // the previous sample.
                    int first = ribbonStart + i * 4;
                    for (int column = 0; column < 3; column++)
                    {
                        // Two triangles per column build three quads between samples: fade, core,
                        // fade.
                        mesh.AddTriangle(first-4+column, first-3+column, first+column);
                        mesh.AddTriangle(first+column, first-3+column, first+column+1);
                    }
                }
            }
        }
    }
}
