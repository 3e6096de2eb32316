namespace CrusadersGame.GameUtils
{
    using System;
    using Engine.Display;

    /// <summary>
    /// Draws shapes into a Drawable's custom mesh, in the Drawable's current tint.
    /// </summary>
    public static class CircleDrawer
    {
        /// <summary>
        /// A ring centred on the Drawable's origin: radius is the outer edge and the ring is
        /// thickness wide inwards, built from segments quads.
        /// </summary>
        public static void DrawCircle(Drawable drawable, float radius, float thickness, int segments)
        {
            float innerRadius = Math.Max(0f, radius - thickness);

            // Two vertices per segment (outer, inner) and two triangles per quad between them.
            drawable.StartCustomMesh(segments * 2, segments * 2);

            for (int i = 0; i < segments; i++)
            {
                double angle = 2.0 * Math.PI * i / segments;
                float cos = (float)Math.Cos(angle);
                float sin = (float)Math.Sin(angle);

                drawable.Vertex(cos * radius, sin * radius);
                drawable.Vertex(cos * innerRadius, sin * innerRadius);
            }

            for (int i = 0; i < segments; i++)
            {
                int outer = i * 2;
                int inner = outer + 1;
                int nextOuter = ((i + 1) % segments) * 2;
                int nextInner = nextOuter + 1;

                drawable.Triangle(outer, nextOuter, inner);
                drawable.Triangle(inner, nextOuter, nextInner);
            }

            drawable.DoneCustomMesh();
        }
    }
}
