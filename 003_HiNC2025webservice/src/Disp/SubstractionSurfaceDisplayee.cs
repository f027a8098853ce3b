using SyleMex_webservice.Common;
using Hi.Cbtr;
using Hi.Disp;
using Hi.Geom;
using System.Collections.Generic;

namespace SyleMex_webservice.Disp
{
    /// <summary>
    /// Drawable that renders a <see cref="Substraction"/>'s <c> ContactContours </c> as a flat surface with
    /// double-sided normals, in three parts — the front face, the same mesh with its normals faced away and its
    /// winding swapped, and the optional section contour lines.
    /// </summary>
    public class SubstractionSurfaceDisplayee : IDisplayee, IExpandToBox3d, IDisposable
    {
        private const double ContourLineWidth = 0.01;

        // Fixed RGB colours of the front, back and contour draws.
        private static readonly vec3d_t FrontRgb = new(0.85, 0.55, 0.25);
        private static readonly vec3d_t BackRgb = new(0.25, 0.55, 0.80);
        private static readonly vec3d_t ContourRgb = new(0.95, 0.95, 0.95);

        // `pending` and `showContour` are written without the gate; `builtFor`/`frontDrawing`/`backDrawing`/
        // `contourDrawing` are touched under `gate`.
        private volatile Substraction? pending;
        private volatile bool showContour;
        private Substraction? builtFor;
        private Drawing? frontDrawing;
        private Drawing? backDrawing;
        private Drawing? contourDrawing;
        private readonly object gate = new();

        public SubstractionSurfaceDisplayee(Substraction? substraction = null) => pending = substraction;

        /// <summary>
        /// The last value handed to <c> SetSubstraction </c> or the constructor.
        /// </summary>
        public Substraction? Substraction => pending;

        /// <summary>
        /// Whether the section contour lines are drawn.
        /// </summary>
        public bool ShowContour
        {
            get => showContour;
            set => showContour = value;
        }

        public void SetSubstraction(Substraction? substraction) => pending = substraction!;

        public void Display(Bind bind)
        {
            // Lazy build on whichever graphics thread draws next: setters hand over `pending` only; the
            // buffers are built here.
            Drawing? front, back;
            Drawing? contour;
            lock (gate)
            {
                Substraction? current = pending;
                if (!ReferenceEquals(current, builtFor))
                {
                    DisposeBuffers();
                    Build(current);
                    builtFor = current;
                }
                front = frontDrawing;
                back = backDrawing;
                contour = contourDrawing;

                if (front is not null)
                {
                    bind.PushColorByRgb(FrontRgb);
                    front.Display(bind);
                    bind.PopColor();
                }
                if (back is not null)
                {
                    bind.PushColorByRgb(BackRgb);
                    back.Display(bind);
                    bind.PopColor();
                }
                // Contour is last, drawn on top of the surfaces.
                if (showContour && contour is not null)
                {
                    bind.PushLineWidth(ContourLineWidth);
                    bind.PushColorByRgb(ContourRgb);
                    contour.Display(bind);
                    bind.PopColor();
                    bind.PopLineWidth();
                }
            }
        }

        /// <summary>
        /// Fan-triangulate every section loop around its own vertex mean with a Newell face normal and buffer the
        /// Drawings below. Callers hold <c> gate </c>.
        /// </summary>
        private void Build(Substraction? sub)
        {
            List<List<vec3d_t>>? contours = sub?.ContactContours;
            if (contours is null)
                return;

            var front = new List<double>();
            var back = new List<double>();
            var lines = new List<double>();
            foreach (List<vec3d_t> loop in contours)
            {
                AppendLoopLines(lines, loop);
                AppendLoopSurface(front, back, loop);
            }
            if (front.Count > 0)
                frontDrawing = new Drawing(front.ToArray(), Stamp.User, 4);
            if (back.Count > 0)
                backDrawing = new Drawing(back.ToArray(), Stamp.User, 4);
            if (lines.Count > 0)
                contourDrawing = new Drawing(lines.ToArray(), Stamp.Within_Unique, 1);
        }

        private void DisposeBuffers()
        {
            frontDrawing?.Dispose();
            frontDrawing = null;
            backDrawing?.Dispose();
            backDrawing = null;
            contourDrawing?.Dispose();
            contourDrawing = null;
        }

        // Loop segments as consecutive point pairs in section order, the closing segment included; consecutive
        // loops concatenate into one stream.
        private static void AppendLoopLines(List<double> lines, List<vec3d_t> loop)
        {
            if (loop is null || loop.Count < 2)
                return;
            int n = loop.Count;
            for (int i = 0; i < n; i++)
            {
                vec3d_t a = loop[i];
                vec3d_t b = loop[(i + 1) % n];
                lines.Add(a.x); lines.Add(a.y); lines.Add(a.z);
                lines.Add(b.x); lines.Add(b.y); lines.Add(b.z);
            }
        }

        // Centroid fan around the vertex mean with the Newell face normal: each triangle carries one
        // (normal, position) pair per vertex into the front or back stream; the back buffer swaps winding
        // per AddTri(a, c, b) and negates the normals.
        private static void AppendLoopSurface(List<double> front, List<double> back, List<vec3d_t> loop)
        {
            if (loop is null || loop.Count < 3)
                return;
            int n = loop.Count;
            double cx = 0, cy = 0, cz = 0;
            for (int i = 0; i < n; i++)
            {
                cx += loop[i].x;
                cy += loop[i].y;
                cz += loop[i].z;
            }
            var centroid = new vec3d_t(cx / n, cy / n, cz / n);
            double nx = 0, ny = 0, nz = 0;
            for (int i = 0; i < n; i++)
            {
                vec3d_t cur = loop[i];
                vec3d_t nxt = loop[(i + 1) % n];
                nx += (cur.y - nxt.y) * (cur.z + nxt.z);
                ny += (cur.z - nxt.z) * (cur.x + nxt.x);
                nz += (cur.x - nxt.x) * (cur.y + nxt.y);
            }
            var normal = new vec3d_t(nx, ny, nz);
            normal = normal.LengthSquare > 1e-18 ? normal.GetNormalized() : new vec3d_t(0, 0, 1);
            vec3d_t backNormal = -normal;
            for (int i = 0; i < n; i++)
            {
                vec3d_t a = centroid;
                vec3d_t b = loop[i];
                vec3d_t c = loop[(i + 1) % n];
                AppendVertex(front, normal, a);
                AppendVertex(front, normal, b);
                AppendVertex(front, normal, c);
                AppendVertex(back, backNormal, a);
                AppendVertex(back, backNormal, c); // AddTri(a, c, b): winding swapped
                AppendVertex(back, backNormal, b);
            }
        }

        private static void AppendVertex(List<double> buf, vec3d_t normal, vec3d_t v)
        {
            buf.Add(normal.x);
            buf.Add(normal.y);
            buf.Add(normal.z);
            buf.Add(v.x);
            buf.Add(v.y);
            buf.Add(v.z);
        }

        /// <summary>
        /// Expand <paramref name="dst"/> by the current substraction's box, delegating to
        /// <c> Substraction.ExpandToBox3d </c>.
        /// </summary>
        public void ExpandToBox3d(ref box3d_t dst) => pending?.ExpandToBox3d(ref dst);

        /// <summary>
        /// Release the Drawing buffers.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                DisposeBuffers();
                builtFor = null;
            }
            GC.SuppressFinalize(this);
        }
    }
}
