/*
 * Draws a machine setup scene (machine, tool, workpiece, fixture, role anchors and a controller
 * coordinate marker) and computes the box that encloses what is drawn. Every call reads the scene
 * objects again from LocalProjectService, and Config switches and the EnablePhysics delegate are
 * read each time as well. Display and ExpandToBox3d both start from the same anchor-to-world
 * matrix map, rooted at the workpiece geometry anchor or else the fixture one. When no map can be
 * built, everything in the scene is skipped. ExpandToBox3d follows the same show switches and tool
 * choice as Display, so the box matches the drawn parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hi.Cbtr;
using Hi.Common.Messages;
using Hi.Disp;
using Flag = Hi.Disp.Flag;
using Hi.Geom;
using Hi.Machining;
using Hi.Machining.MachiningEquipmentUtils;
using Hi.Mech.Topo;
using Hi.MachiningProcs;
using Hi.Milling.MillingTools;
using Hi.NcMech.Fixtures;
using Hi.NcMech.Solids;
using Hi.NcMech.Workpieces;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.LogicSyntaxs;

namespace SyleMex_webservice.Disp
{
    /// <summary>
    /// 定位装配视图: 渲染 SetupEquipment 中的机床与刀具,以及 LocalProjectService 中的工件与治具。
    /// </summary>
    public class EquipmentSetupDisplayee : IDisplayee, IExpandToBox3d, IGetAnchor, IGetTopoIndex
    {
        /// <summary>当前项目服务,由调用方在显示前注入。</summary>
        public LocalProjectService? LocalProjectService { get; set; }

        private EquipmentSetupDisplayeeConfig? _config;

        /// <summary>机床定位视图的显示配置。未注入时使用 <see cref="EquipmentSetupDisplayeeConfig"/> 的字段初值。</summary>
        public EquipmentSetupDisplayeeConfig Config
        {
            // Created on first read; assigning null makes the next read create a fresh default
            // config.
            get => _config ??= new EquipmentSetupDisplayeeConfig();
            set => _config = value;
        }
        
        /// <summary>
        /// Meshed-geometry calls receive this only through an `as IProgress&lt;IMessage&gt;` cast,
        /// so a progress object of another type reaches them as null.
        /// </summary>
        public IProgress<object>? Progress { get; }

        /// <summary>
        /// 物理开关求值委托: 每次显示/包围盒求解时取值; 为 false 时铣刀以刀头与刀柄分别显示。
        /// </summary>
        public Func<bool>? EnablePhysics { get; set; }

        public EquipmentSetupDisplayee(IProgress<object>? progress = null)
        {
            Progress = progress;
        }

        /// <summary>当前设备定位对象。</summary>
        private SetupEquipment? SetupEquipment => LocalProjectService?.SetupEquipment;

        /// <summary>当前治具。</summary>
        private Fixture? Fixture => LocalProjectService?.Fixture;

        private Workpiece? Workpiece => LocalProjectService?.Workpiece;

        private WorkpieceService? WorkpieceService => LocalProjectService?.WorkpieceService;

        /// <summary>
        /// Created once on first access; its two delegates read LocalProjectService when they run,
        /// so the marker follows later project changes.
        /// </summary>
        private IsoCoordinateEntryDisplayee? controllerCoordinateDisplayee;

        public IsoCoordinateEntryDisplayee ControllerCoordinateDisplayee => controllerCoordinateDisplayee ??= new IsoCoordinateEntryDisplayee(
            TryResolveControllerOffset,
            () => SetupEquipment);

        /// <summary>
        /// 本显示体所锚定的节点: 优先工件几何锚,其次治具几何锚。
        /// 用于在组装树上求矩阵映射。
        /// </summary>
        public Anchor? GetAnchor() =>
            Workpiece?.GeomAnchor ?? Fixture?.GeomAnchor;

        /// <summary>节点 → 世界矩阵;组装树或锚缺失时返回 null。</summary>
        private Dictionary<Anchor, mat4d_t>? GetMatMap()
        {
            // The anchor from GetAnchor is the root of the map, so all matrices are relative to
            // the workpiece geometry anchor, or to the fixture one when there is no workpiece.
            var asmb = SetupEquipment?.Asmb;
            var anchor = GetAnchor();
            if (asmb is null || anchor is null)
            {
                // Null here makes Display draw only the dimension bar, and makes ExpandToBox3d
                // leave dst unchanged.
                return null;
            }
            return asmb.GetMat4dMap(anchor);
        }

        public void Display(Bind bind)
        {
            if (Config.ShowDimensionBar)
            {
                // The model matrix pop below pairs with this covering pixel mode push, so later
                // drawing gets back the earlier model matrix.
                bind.PushCoveringPixelMode();
                Flag.DimensionBar.Display(bind, "mm");
                bind.ModelMatStack.Pop();
            }
            
            // The dimension bar is drawn before this check, so it shows even when no map exists.
            var matMap = GetMatMap();
            if (matMap is null)
            {
                return;
            }

            // Each step pushes and pops its own colors and matrices, so the order only decides
            // which parts are drawn first.
            DisplayMachineAndTool(bind, matMap);
            DisplayWorkpiece(bind, matMap);
            DisplayFixture(bind, matMap);
            DisplayRoleAnchors(bind, matMap);
            DisplayControllerCoordinate(bind, matMap);
        }
        
        /// <summary>
        /// 角色节点: 工作台安装点、刀具安装点,治具的工作台安装点、工件安装点、几何锚,
        /// 以及工件的治具安装点、程序原点、几何锚;剔除空值并去重。
        /// </summary>
        private IEnumerable<Anchor> RoleAnchors()
        {
            var chain = SetupEquipment?.MachiningChain;
            var fixture = Fixture;
            var workpiece = Workpiece;
            // Any of these may be null, for example when no fixture is loaded.
            Anchor?[] candidates =
            [
                chain?.GetTableMount()?.GetAnchor(),
                chain?.GetToolMount()?.GetAnchor(),
                fixture?.TableMount,
                fixture?.WorkpieceMount,
                fixture?.GeomAnchor,
                workpiece?.FixtureMount,
                workpiece?.ProgramZeroAnchor,
                workpiece?.GeomAnchor,
            ];
            // OfType drops the nulls and Distinct keeps each anchor once, so an anchor that fills
            // two roles is drawn once.
            return candidates.OfType<Anchor>().Distinct();
        }

        /// <summary>
        /// 以白色渲染全部角色节点。
        /// </summary>
        private void DisplayRoleAnchors(Bind bind, Dictionary<Anchor, mat4d_t> matMap)
        {
            if (!Config.ShowRoleAnchors)
            {
                return;
            }
            
            // White applies to every role anchor, and the pop below restores the caller's color.
            bind.PushColorByRgb(1, 1, 1);
            foreach (var anchor in RoleAnchors())
            {
                anchor.Display(bind, matMap);
            }
            bind.PopColor();
        }

        /// <summary>
        /// 取需渲染的控制器坐标系标识;未开启或其锚为空时返回 null。
        /// </summary>
        private IsoCoordinateEntryDisplayee? GetControllerCoordinateMarkerToShow()
        {
            if (!Config.ShowControllerCoordinate) return null;

            var marker = ControllerCoordinateDisplayee;
            // The id is copied from Config on every call, so a changed ControllerCoordinateId
            // takes effect on the next draw or box query.
            marker.IsoCoordinateId = Config.ControllerCoordinateId;
            // A null anchor means the id did not resolve, and then no marker is shown.
            return marker.GetAnchor() is null ? null : marker;
        }

        /// <summary>代号→坐标偏置的解析,取自当前有效的 NC 依赖清单。</summary>
        private bool TryResolveControllerOffset(string id, out vec3d_t offset) =>
            CoordinateOffsetUtil.TryResolveOffset(LocalProjectService?.SoftNcRunner?.GetEffectiveNcDependencyList(), id, out offset);

        /// <summary>
        /// 在矩阵映射上显示控制器坐标系标识;锚解析失败时忽略。
        /// </summary>
        private void DisplayControllerCoordinate(Bind bind, Dictionary<Anchor, mat4d_t> matMap)
        {
            var marker = GetControllerCoordinateMarkerToShow();
            if (marker is null) return;
            // Only InvalidOperationException is swallowed, so the marker is skipped while the rest
            // of the scene is still drawn; other exceptions propagate.
            try
            {
                Asmb.Display(bind, matMap, marker);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// 机床显示体清单: 剔除锚属于工件、刀具、治具组装树的显示体,它们另行渲染。
        /// </summary>
        private List<IAnchoredDisplayee> GetMachineDisplayeeList()
        {
            // The machining chain gives every anchored displayee, including those that belong to
            // the workpiece, tool and fixture assemblies.
            var onChain = SetupEquipment?.GetAnchoredDisplayeeList() ?? new List<IAnchoredDisplayee>();
            var exclusiveAnchorList = new List<Anchor>();
            exclusiveAnchorList.AddRange(Workpiece?.Asmb.DescendantAnchors() ?? Array.Empty<Anchor>());
            exclusiveAnchorList.AddRange(LocalProjectService?.MachiningTool?.GetAsmb().DescendantAnchors() ?? Array.Empty<Anchor>());
            exclusiveAnchorList.AddRange(Fixture?.Asmb.DescendantAnchors() ?? Array.Empty<Anchor>());
            // A set makes each membership test cheap while filtering the chain list.
            var exclusiveAnchorSet = new HashSet<Anchor>(exclusiveAnchorList);
            // A displayee is kept only if it has a non-null anchor outside the set. For example,
            // five chain displayees with two anchored under the tool assembly leave three, which
            // stops the tool being drawn twice.
            return onChain.Where(ad => ((IGetAnchor?)ad)?.GetAnchor() is Anchor anchor && !exclusiveAnchorSet.Contains(anchor)).ToList();
        }

        /// <summary>
        /// 渲染设备本体(机床)与刀具。
        /// 物理开关为 false 时铣刀以刀头与刀柄渲染,否则按刀具自身的锚渲染。
        /// </summary>
        private void DisplayMachineAndTool(Bind bind, Dictionary<Anchor, mat4d_t> matMap)
        {
            // 将本体(包括机床和刀具)定义为白色
            bind.PushColorByRgb(1, 1, 1);

            if (Config.ShowMachine)
            {
                Asmb.Display(bind, matMap, GetMachineDisplayeeList().ToArray());
            }

            if (Config.ShowTool)
            {
                var tool = LocalProjectService?.MachiningTool;
                // The delegate must exist and return false; a missing delegate or a true result
                // goes to the whole-tool branch.
                if (tool is MillingTool millingTool && EnablePhysics?.Invoke() == false)
                {
                    // 物理开关关闭: 渲染刀头与刀柄
                    Asmb.Display(bind, matMap, millingTool.Cutter, millingTool.Holder);
                }
                else if ((tool as IGetAnchor)?.GetAnchor() is { } toolAnchor)
                {
                    // The tool must also implement IDisplayee, because this cast is unchecked.
                    Asmb.Display(bind, matMap, new AnchoredDisplayee(toolAnchor, (IDisplayee)tool));
                }
            }
            // Pairs with the white push at the top of this method, and runs whether or not
            // anything was drawn.
            bind.PopColor();
        }

        /// <summary>
        /// 是否显示网格化几何: 配置开启时,或初始几何为 CubeTreeFile / CubeTree 且原始几何为默认渲染模式时。
        /// </summary>
        private bool DrawsMeshedGeom(Workpiece workpiece) =>
            Config.ShowMeshedGeom ||
            (workpiece.InitGeom is CubeTreeFile or CubeTree && Config.RawGeomRenderingMode == default(Solid.RenderingModeEnum));

        
        /// <summary>
        /// 按工件几何锚的世界矩阵渲染工件的锚点、理想几何、网格几何、构造缺陷与初始几何。
        /// </summary>
        private void DisplayWorkpiece(Bind bind, Dictionary<Anchor, mat4d_t> matMap)
        {
            var workpiece = Workpiece;
            var workpieceService = WorkpieceService;
            // Returns before any color or matrix push, so an early exit leaves the bind stacks
            // unchanged.
            if (workpiece?.GeomAnchor is not { } geomAnchor
                || !matMap.TryGetValue(geomAnchor, out var workpieceTransform))
            {
                return;
            }

            // 将定位与工件坐标系设置为白色
            bind.PushColorByRgb(1, 1, 1);

            if (Config.ShowWorkpieceGeomAnchor)
            {
                geomAnchor.Display(bind, matMap);
            }

            if (Config.ShowProgramZeroAnchor)
            {
                // Anchors are drawn with the world map, not the workpiece matrix, because the
                // matrix is pushed only after the color pop.
                workpiece.ProgramZeroAnchor?.Display(bind, matMap);
            }

            bind.PopColor();

            // 工件几何体按工件坐标系绘制,理想几何体设为蓝色调
            bind.ModelMatStack.PushMul(workpieceTransform);
            // Everything up to the ModelMatStack pop is drawn in workpiece-local coordinates.
            bind.PushColorByHsl(0.66, 0.5, 0.8);
            workpieceService?.IdealSolid?.Display(bind, Config.IdealGeomRenderingMode);
            bind.PopColor();

            // Meshed geometry also shows without the config switch when the initial geometry is a
            // cube tree and RawGeomRenderingMode is left at its default.
            if (DrawsMeshedGeom(workpiece))
            {
                workpieceService?.DisplayMeshedGeomWithoutWaiting(bind, Progress as IProgress<IMessage>);
            }

            bind.PushColorByHsl(0.5, 0.5, 0.8);

            // 原始几何未隐藏时渲染构造缺陷
            if (Config.RawGeomRenderingMode != Solid.RenderingModeEnum.Hide)
            {
                // Defects use the same color as the initial solid, which is pushed just above.
                workpieceService?.ConstructionDefectDisplayee?.Display(bind);
            }

            workpieceService?.InitSolid?.Display(bind, Config.RawGeomRenderingMode);
            bind.PopColor();

            // Pairs with the PushMul of the workpiece matrix, so the fixture and later drawing use
            // the outer model matrix.
            bind.ModelMatStack.Pop();
        }

        /// <summary>
        /// 渲染治具: 锚点以白色显示,各 Solid 按其锚的世界矩阵以治具主题色显示。
        /// </summary>
        private void DisplayFixture(Bind bind, Dictionary<Anchor, mat4d_t> matMap)
        {
            var fixture = Fixture;
            // Without a fixture, nothing is pushed or drawn.
            if (fixture is null) return;

            bind.PushColorByRgb(1, 1, 1);

            if (Config.ShowFixtureGeomAnchor)
            {
                fixture.GeomAnchor?.Display(bind, matMap);
            }

            if (Config.ShowWorkpieceMount)
                fixture.WorkpieceMount?.Display(bind, matMap);

            if (Config.ShowTableMount)
                fixture.TableMount?.Display(bind, matMap);

            bind.PopColor();

            // Line width 1 and the theme color are shared by all fixture solids and popped after
            // the loop.
            bind.PushColorByRgb(Fixture.ThemeColor);
            bind.PushLineWidth(1);
            foreach (var kv in fixture.AnchorToSolid)
            {
                // Null solids and solids whose anchor is not in the map are skipped.
                if (kv.Value is not null && matMap.TryGetValue(kv.Key, out var transform))
                {
                    // Each solid gets its own anchor matrix, pushed and popped around that solid
                    // alone.
                    bind.ModelMatStack.PushMul(transform);
                    kv.Value.Display(bind, Config.FixtureRenderingMode);
                    bind.ModelMatStack.Pop();
                }
            }
            bind.PopLineWidth();

            bind.PopColor();
        }

        /// <summary>求某末节显示体的世界矩阵,合入自身包围盒到dst;未绑定或无可见几何体时不做任何事</summary>
        private static void ExpandPartToBox3d(IAnchoredDisplayee? part, Dictionary<Anchor, mat4d_t> matMap, ref box3d_t dst)
        {
            // A null part gives a null anchor, so part is known to be non-null inside the branch.
            var anchor = (part as IGetAnchor)?.GetAnchor();
            if (anchor is not null && matMap.TryGetValue(anchor, out var mat))
            {
                // The reversed box is an empty seed; if it is still reversed after expanding, the
                // part has no geometry and dst is left alone.
                var box = box3d_t.ReversedPoleBox;
                ((IExpandToBox3d)part!).ExpandToBox3d(ref box);
                if (!box.IsReversedPoleBox)
                {
                    // The local box is mapped through the anchor matrix and its bounding box is
                    // merged into dst.
                    box.GetTransformedBoundingBox(mat).ExpandToBox3d(ref dst);
                }
            }
        }

        public void ExpandToBox3d(ref box3d_t dst)
        {
            // Uses the same map as Display, so boxes are in the same world frame as the drawn
            // parts.
            var matMap = GetMatMap();
            if (matMap is null) return;

            // 机床体包围盒
            if (Config.ShowMachine)
            {
                foreach (var ad in GetMachineDisplayeeList())
                {
                    // Machine displayees apply the matrix map themselves, unlike the workpiece and
                    // fixture solids below.
                    ad.ExpandToBox3d(ref dst, matMap);
                }
            }

            // 刀具包围盒: 物理开关为 false 时取铣刀刀头与刀柄,否则按刀具自身的锚求取
            if (Config.ShowTool)
            {
                var tool = LocalProjectService?.MachiningTool;
                // Uses the same test as DisplayMachineAndTool, so the box covers the parts
                // actually drawn.
                if (tool is MillingTool millingTool && EnablePhysics?.Invoke() == false)
                {
                    ExpandPartToBox3d(millingTool.Cutter, matMap, ref dst);
                    ExpandPartToBox3d(millingTool.Holder, matMap, ref dst);
                }
                else if ((tool as IGetAnchor)?.GetAnchor() is { } toolAnchor)
                {
                    TopoUtil.ExpandToBox3d(
                        new AnchoredDisplayee(toolAnchor, (IDisplayee)tool),
                        ref dst,
                        matMap);
                }
            }

            // 工件包围盒
            if (Workpiece?.GeomAnchor is { } geomAnchor
                && matMap.TryGetValue(geomAnchor, out var workpieceTransform))
            {
                // Workpiece parts are gathered in local coordinates and transformed once. For
                // example, a local z range of 0 to 100 under a translation of 50 in z gives 50 to
                // 150 in world space.
                var box = box3d_t.ReversedPoleBox;
                // 几何体先在工件坐标系内求包围盒,再以世界矩阵变换
                if (Config.IdealGeomRenderingMode != Solid.RenderingModeEnum.Hide)
                    WorkpieceService?.IdealSolid?.ExpandToBox3d(ref box);

                if (DrawsMeshedGeom(Workpiece))
                    WorkpieceService?.ExpandToMeshedGeomBox3dWithoutWaiting(ref box, Progress as IProgress<IMessage>);

                if (Config.RawGeomRenderingMode != Solid.RenderingModeEnum.Hide)
                {
                    // With no initial geometry, the meshed geometry box is used here even when
                    // DrawsMeshedGeom is false.
                    if (Workpiece.InitGeom is not null)
                        WorkpieceService?.InitSolid?.ExpandToBox3d(ref box);
                    // 无初始几何时取网格几何包围盒
                    else
                        WorkpieceService?.ExpandToMeshedGeomBox3dWithoutWaiting(ref box, null);
                }

                // An empty workpiece box is skipped, so it cannot turn dst into a reversed box.
                if (!box.IsReversedPoleBox)
                {
                    box.GetTransformedBoundingBox(workpieceTransform).ExpandToBox3d(ref dst);
                }
            }

            // 治具求包围盒
            if (Fixture is { } fixture && Config.FixtureRenderingMode != Solid.RenderingModeEnum.Hide)
            {
                // Only taken when FixtureRenderingMode is not Hide, while Display passes the mode
                // to each solid without this check.
                foreach (var kv in fixture.AnchorToSolid)
                {
                    if (kv.Value is not null && matMap.TryGetValue(kv.Key, out var fixtureTransform))
                    {
                        var box = box3d_t.ReversedPoleBox;
                        kv.Value.ExpandToBox3d(ref box);
                        if (!box.IsReversedPoleBox)
                        {
                            box.GetTransformedBoundingBox(fixtureTransform).ExpandToBox3d(ref dst);
                        }
                    }
                }
            }

            // 坐标系标识的包围盒,锚异常不影响整体包围盒求解
            if (GetControllerCoordinateMarkerToShow() is { } marker && matMap.TryGetValue(marker.GetAnchor()!, out var markerTransform))
            {
                // The marker anchor is non-null here because GetControllerCoordinateMarkerToShow
                // returns null otherwise.
                var box = box3d_t.ReversedPoleBox;
                // As in DisplayControllerCoordinate, an InvalidOperationException leaves the box
                // empty, so the marker adds nothing while the other parts' boxes stay.
                try
                {
                    marker.ExpandToBox3d(ref box);
                }
                catch (InvalidOperationException)
                {
                }
                if (!box.IsReversedPoleBox)
                {
                    box.GetTransformedBoundingBox(markerTransform).ExpandToBox3d(ref dst);
                }
            }
        }
    }
}
