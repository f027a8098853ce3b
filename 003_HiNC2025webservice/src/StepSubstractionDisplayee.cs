/*
 * Groups a step's surface, its cutter, a coordinate drawing and a dimension bar into one
 * displayee. SetStep installs the surface, places it by the tool-running transform (identity when
 * none) and supplies the cutter. The cutter's own wrapper carries only a rotation about Z, built
 * from the spindle angle and direction. Display draws the dimension bar and coordinate drawing,
 * then the two wrapped parts, and draws nothing once Dispose has run. Bounds come from the surface
 * and the coordinate drawing only.
 */
using System;
using Hi.Disp;
using Hi.Disp.Flag;
using Hi.Disp.Treat;
using Hi.Geom;
using Hi.Numerical;
using Hi.Milling.Cutters;
using Hi.Cbtr;

namespace SyleMex_webservice.Disp
{
    /// <summary>
    /// Displays one step's substraction surface together with its cutter, a coordinate drawing
    /// and a dimension bar.
    /// </summary>
    public class StepSubstractionDisplayee : IDisplayee, IExpandToBox3d, IDisposable
    {
        /// <summary>
        /// Places the substraction surface by the step's tool-running transform.
        /// </summary>
        private readonly TransformationWrapper substractionInToolRunning;

        /// <summary>
        /// Rotates the cutter about the spindle axis.
        /// </summary>
        private readonly TransformationWrapper cutterInToolRunning;

        /// <summary>
        /// 切具主轴角度（度）。
        /// </summary>
        private double cutterSpindleAngle_deg;

        /// <summary>
        /// Set once this displayee has been disposed.
        /// </summary>
        private volatile bool disposed;

        /// <summary>
        /// Last value passed to SetStep; when null, the surface is given null too.
        /// </summary>
        public Substraction? Substraction { get; private set; }

        public CoordinateDrawing Coordinate { get; }

        public DimensionBar DimensionBar { get; }

        /// <summary>
        /// Forwarded to the inner surface; no copy is kept here.
        /// </summary>
        public bool ShowContour
        {
            get => surface.ShowContour;
            set => surface.ShowContour = value;
        }

        /// <summary>
        /// Forwarded to the cutter editor.
        /// </summary>
        public MillingCutterEditorDisplayee.ShapeModeEnum CutterShapeMode
        {
            get => cutterEditor.ShapeMode;
            set => cutterEditor.ShapeMode = value;
        }

        /// <summary>
        /// Not read or written by this class's own methods.
        /// </summary>
        public bool HasBeenFramed { get; set; }

        /// <summary>
        /// Created with no substraction; SetStep fills it.
        /// </summary>
        private readonly SubstractionSurfaceDisplayee surface = new SubstractionSurfaceDisplayee(null);
        /// <summary>
        /// The clamped portion is shown from the start; the editor has no cutter until SetStep
        /// supplies a source function.
        /// </summary>
        private readonly MillingCutterEditorDisplayee cutterEditor = new MillingCutterEditorDisplayee { ShowClampedPortion = true };
        /// <summary>
        /// Clockwise by default, so the rotation sign stays positive until SetStep sets CCW.
        /// </summary>
        private SpindleDirection cutterSpindleDirection = SpindleDirection.CW;
        
        public StepSubstractionDisplayee(string originTag = "TR", string unit = "mm")
        {
            Coordinate = new CoordinateDrawing(originTag);
            DimensionBar = new DimensionBar { Unit = unit };
            // Both wrappers start at identity, and each wraps one child, so a transform set on one
            // never moves the other.
            substractionInToolRunning = new TransformationWrapper(mat4d_t.Idt, new IDisplayee[] {surface});
            cutterInToolRunning = new TransformationWrapper(mat4d_t.Idt, new IDisplayee[] {cutterEditor});
        }

        /// <summary>
        /// Sets the step's substraction, its tool-running transform, the cutter and its spindle direction.
        /// </summary>
        public void SetStep(Substraction? substraction, mat4d_t? toolRunningTransform, MillingCutter? cutter,
            SpindleDirection spindleDirection)
        {
            Substraction = substraction;
            surface.SetSubstraction(substraction);
            substractionInToolRunning.TransformingMat = toolRunningTransform ?? mat4d_t.Idt;
            // A null cutter clears the source; otherwise the closure returns the same cutter
            // instance on each call.
            cutterEditor.MillingCutterSourceFunc = cutter == null ? null : () => cutter;

            cutterSpindleDirection = spindleDirection;
            // Recomputed because a new direction can flip the sign of the current angle.
            UpdateCutterRotation();
        }

        /// <summary>
        /// Sets the cutter's spindle angle in degrees.
        /// </summary>
        public void SetCutterSpindleAngle_deg(double angleDeg)
        {
            cutterSpindleAngle_deg = angleDeg;
            UpdateCutterRotation();
        }

        private void UpdateCutterRotation()
        {
            // Example: 90 degrees with CCW gives a rotation of -π/2 about +Z; with CW it gives
            // +π/2.
            var dirSign = cutterSpindleDirection == SpindleDirection.CCW ? -1.0 : 1.0;  // 逆时针时反向
            var angle = dirSign * cutterSpindleAngle_deg * Math.PI / 180.0;
            cutterInToolRunning.TransformingMat = new mat4d_t(new vec3d_t(0, 0, 1), angle);
        }

        public void Display(Bind bind)
        {
            // After Dispose the children are released, so nothing is drawn.
            if (disposed)
            {
                return;
            }

            bind.PushCoveringPixelMode();

            bind.ModelMatStack.Push();
            DimensionBar.Display(bind, DimensionBar.Unit);
            bind.ModelMatStack.Pop();

            bind.ModelMatStack.Pop();
            Coordinate.Display(bind);

            // 步骤切削面
            substractionInToolRunning?.Display(bind);

            cutterInToolRunning.Display(bind);
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // The cutter and dimension bar add nothing to the bounds.
            substractionInToolRunning?.ExpandToBox3d(ref dst);

            Coordinate.ExpandToBox3d(ref dst);
        }

        #region IDisposable

        public void Dispose()
        {
            // Repeat calls return here. The flag is set first so Display returns early from then
            // on.
            if (disposed)
            {
                return;
            }
            disposed = true;
            surface.Dispose();
            cutterEditor.Dispose();
            Coordinate.Dispose();
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
