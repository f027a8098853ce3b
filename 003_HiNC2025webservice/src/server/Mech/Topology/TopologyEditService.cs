using System.Globalization;
using Hi.Cbtr;
using Hi.Geom;
using Hi.Mech;
using Hi.Mech.Topo;
using Hi.NcMech.Solids;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Mech.Topology;

/// <summary>
/// The edits of one mechanism's assembly graph: anchors, branches and assemblies resolved by guid, created,
/// renamed and deleted; error-term markers inserted and removed; branch transformers and anchor geometry
/// registered in <see cref="IndexService"/> under keys namespaced by <see cref="KeyPrefix"/>. A refused edit throws
/// <see cref="TopologyEditRefusal"/>.
/// </summary>
public sealed class TopologyEditService
{
    private readonly Func<Anchor, Solid> _hangSolid;

    /// <param name="mechanism">The mechanism whose graph is edited.</param>
    /// <param name="indexService">Where transformers and geometry are registered.</param>
    /// <param name="keyPrefix">The namespace of this editor's keys.</param>
    /// <param name="hangSolid">How a solid is hung on an anchor; null hangs a plain one.</param>
    public TopologyEditService(IMechanism mechanism, IndexService indexService, string keyPrefix, Func<Anchor, Solid> hangSolid)
    {
        Mechanism = mechanism;
        IndexService = indexService;
        KeyPrefix = keyPrefix;
        _hangSolid = hangSolid;
    }

    /// <summary>The mechanism edited.</summary>
    public IMechanism Mechanism { get; }

    /// <summary>The registry of transformer and geometry keys.</summary>
    public IndexService IndexService { get; }

    /// <summary>The namespace of this editor's keys.</summary>
    public string KeyPrefix { get; }

    /// <summary>Whether the mechanism hangs solids on its anchors.</summary>
    public bool SolidsAllowed { get; init; } = true;

    private Asmb Asmb => Mechanism.GetAsmb();

    private Dictionary<Anchor, Solid> Solids => Mechanism.GetAnchorToSolidDictionary();

    // ===== Resolution =====

    /// <summary>The mechanism's anchor of that guid; refused as not found otherwise.</summary>
    public Anchor ResolveAnchor(string anchorId) =>
        Asmb.DescendantAnchors().FirstOrDefault(anchor => anchor.Guid.ToString() == anchorId?.Trim().ToLowerInvariant())
        ?? throw TopologyEditRefusal.NotFound($"Anchor {anchorId} not found.", ApiError.AnchorNotFound(anchorId));

    /// <summary>The mechanism's branch of that guid; refused as not found otherwise.</summary>
    public Branch ResolveBranch(string branchId) =>
        Asmb.GetBranchByGuid(branchId)
        ?? throw TopologyEditRefusal.NotFound($"Branch {branchId} not found.", ApiError.BranchNotFound(branchId));

    /// <summary>The mechanism's assembly (its own or one below it) of that guid; refused as not found otherwise.</summary>
    public Asmb ResolveAsmb(string asmbId) =>
        Asmb.DescendantAsmbsAndSelf().FirstOrDefault(asmb => asmb.Guid.ToString() == asmbId?.Trim().ToLowerInvariant())
        ?? throw TopologyEditRefusal.NotFound($"Assembly {asmbId} not found.", ApiError.AsmbNotFound(asmbId));

    /// <summary>The transformer registered under <paramref name="transformerKey"/>; refused when there is none.</summary>
    public ITransformer ResolveTransformer(string transformerKey)
    {
        if (string.IsNullOrWhiteSpace(transformerKey))
            throw TopologyEditRefusal.BadRequest("transformerKey is required.");
        if (!IndexService.TryGetValue(transformerKey, out var candidate) || candidate is not ITransformer transformer)
            throw TopologyEditRefusal.BadRequest($"IndexService entry '{transformerKey}' is not an ITransformer.");
        return transformer;
    }

    // ===== Anchors, branches, assemblies =====

    /// <summary>A new anchor, linked to nothing, in the mechanism's assembly.</summary>
    public Anchor NewAnchor(string name)
    {
        var anchor = new Anchor(string.IsNullOrWhiteSpace(name) ? NextName("Anchor") : name.Trim());
        Asmb.Anchors.Add(anchor);
        return anchor;
    }

    /// <summary>A new anchor beside <paramref name="from"/> (in its assembly), linked from it by an identity branch.</summary>
    public Anchor ExtendFrom(Anchor from)
    {
        var anchor = new Anchor(NextName(from.Name ?? "Anchor"));
        (from.Parent ?? Asmb).Anchors.Add(anchor);
        _ = new Branch(from, anchor);
        return anchor;
    }

    /// <summary>A new identity branch from <paramref name="fletch"/> to <paramref name="arrow"/>; refused for a loop on one
    /// anchor and where a branch already links the two.</summary>
    public Branch CreateBranch(Anchor fletch, Anchor arrow)
    {
        if (ReferenceEquals(fletch, arrow))
            throw TopologyEditRefusal.BadRequest("A branch links two different anchors.");
        if (Branch.Get(fletch, arrow) is { } existing)
            throw TopologyEditRefusal.Conflict(
                $"The branch [{EquipmentRoles.DisplayNameOf(existing)}] links these anchors already.");
        return new Branch(fletch, arrow);
    }

    /// <summary>Renames an assembly.</summary>
    public void Rename(Asmb asmb, string name) => asmb.Name = CheckedName(name);

    /// <summary>Renames an anchor.</summary>
    public void Rename(Anchor anchor, string name) => anchor.Name = CheckedName(name);

    /// <summary>Renames a branch.</summary>
    public void Rename(Branch branch, string name) => branch.Name = CheckedName(name);

    /// <summary>Deletes an anchor with the branches that touch it and the solid it carries.</summary>
    public void Delete(Anchor anchor)
    {
        foreach (var branch in anchor.Branches)
            branch.Detach();
        foreach (var asmb in Asmb.DescendantAsmbsAndSelf())
            asmb.Anchors.Remove(anchor);
        Solids.Remove(anchor);
    }

    /// <summary>Deletes a branch.</summary>
    public void Delete(Branch branch) => branch.Detach();

    /// <summary>Marks or clears the branch as an error term.</summary>
    public void SetErrorTerm(Branch branch, bool value) => branch.IsErrorTerm = value;

    /// <summary>
    /// Splits <paramref name="live"/> (fletch → arrow) at a new anchor named <paramref name="name"/>: an error-term
    /// branch fletch → anchor carrying <paramref name="transformer"/>, then a prefix branch anchor → arrow that takes
    /// over the live branch's name and transformer. <paramref name="rebinder"/> moves the live branch's roles onto the
    /// prefix.
    /// </summary>
    public (Anchor anchor, Branch errorTerm, Branch prefix) InsertUpstream(
        Branch live, string name, ITransformer transformer, Action<Branch> rebinder)
    {
        var anchor = new Anchor(name);
        (live.Fletch.Parent ?? Asmb).Anchors.Add(anchor);
        live.Detach();
        var errorTerm = new Branch(live.Fletch, anchor, transformer) { Name = name };
        var prefix = new Branch(anchor, live.Arrow, live.Transformer) { Name = live.Name, IsBreak = live.IsBreak };
        rebinder?.Invoke(prefix);
        return (anchor, errorTerm, prefix);
    }

    /// <summary>
    /// Undoes <see cref="InsertUpstream"/>: the error term, its anchor and the prefix give way to one branch from the
    /// error term's fletch to the prefix's arrow, with the prefix's name and transformer and the prefix's roles;
    /// <paramref name="rebinder"/> moves the error term's roles onto it too. Returns the joined branch.
    /// </summary>
    public Branch RemoveUpstream(Branch errorTerm, Branch prefix, Action<Branch> rebinder)
    {
        var follow = EquipmentRoles.Rebinder(Mechanism, prefix);
        var middle = errorTerm.Arrow;
        errorTerm.Detach();
        prefix.Detach();
        if (!ReferenceEquals(middle, prefix.Arrow) && middle.Branches.Count == 0 && !Solids.ContainsKey(middle)
            && !EquipmentRoles.RolesOf(Mechanism, middle).Any())
            Delete(middle);
        var joined = new Branch(errorTerm.Fletch, prefix.Arrow, prefix.Transformer) { Name = prefix.Name, IsBreak = prefix.IsBreak };
        follow?.Invoke(joined);
        rebinder?.Invoke(joined);
        return joined;
    }

    // ===== Transformers =====

    /// <summary>Registers the branch's transformer (an identity one when it has none) and returns its key.</summary>
    public string IndexTransformer(Branch branch)
    {
        branch.Transformer ??= new NoTransform();
        var key = TransformerKey(branch);
        IndexService[key] = branch.Transformer;
        return key;
    }

    /// <summary>Puts <paramref name="transformer"/> on the branch, registers it and returns its key.</summary>
    public string UpdateTransformer(Branch branch, ITransformer transformer)
    {
        branch.Transformer = transformer;
        var key = TransformerKey(branch);
        IndexService[key] = transformer;
        return key;
    }

    // ===== Anchor geometry =====

    /// <summary>Whether the anchor carries a solid (its geometry is enabled).</summary>
    public bool HasGeom(Anchor anchor) => HasSolid(anchor);

    /// <summary>Whether the anchor carries a solid.</summary>
    public bool HasSolid(Anchor anchor) => Solids.TryGetValue(anchor, out var solid) && solid != null;

    /// <summary>Hangs a solid on the anchor unless it carries one; refused where solids are not allowed.</summary>
    public void EnableGeom(Anchor anchor)
    {
        if (!HasSolid(anchor))
            Hang(anchor);
    }

    /// <summary>Takes the anchor's solid away.</summary>
    public void DisableGeom(Anchor anchor) => Solids.Remove(anchor);

    /// <summary>
    /// Registers the anchor's solid (hanging one first when it carries none; <paramref name="hung"/> says so) and
    /// returns its key.
    /// </summary>
    public string IndexGeom(Anchor anchor, out bool hung)
    {
        hung = !HasSolid(anchor);
        var solid = hung ? Hang(anchor) : Solids[anchor];
        var key = $"{AnchorKey(anchor)}.solid";
        IndexService[key] = solid;
        return key;
    }

    /// <summary>
    /// Gives the anchor's solid a new geometry of <paramref name="geometryType"/> ("None" clears it), registers it and
    /// returns its key (empty for none).
    /// </summary>
    public string CreateGeom(Anchor anchor, string geometryType)
    {
        var solid = SolidOf(anchor);
        object geom = geometryType switch
        {
            null or "" or "None" => null,
            nameof(StlFile) => new StlFile(),
            nameof(CubeTreeFile) => new CubeTreeFile(),
            nameof(GeomCombination) => new GeomCombination(),
            nameof(TransformationGeom) => new TransformationGeom(),
            _ => throw TopologyEditRefusal.BadRequest($"Unknown geometry type '{geometryType}'."),
        };
        solid.Geom = geom;
        return Register($"{AnchorKey(anchor)}.geom", geom);
    }

    /// <summary>
    /// Places the anchor's geometry by a new transformer of <paramref name="transformerType"/> ("None" takes the
    /// placement away), registers the transformer and returns its key (empty for none).
    /// </summary>
    public string SetGeomTransform(Anchor anchor, string transformerType)
    {
        var solid = SolidOf(anchor);
        ITransformer transformer = transformerType switch
        {
            null or "" or "None" => null,
            nameof(NoTransform) => new NoTransform(),
            nameof(StaticTranslation) => new StaticTranslation(),
            nameof(StaticRotation) => new StaticRotation(),
            nameof(GeneralTransform) => new GeneralTransform(),
            nameof(DynamicTranslation) => new DynamicTranslation(),
            nameof(DynamicRotation) => new DynamicRotation(),
            _ => throw TopologyEditRefusal.BadRequest($"Unknown transformer type '{transformerType}'."),
        };
        if (transformer == null)
        {
            if (solid.Geom is TransformationGeom placed)
                solid.Geom = placed.Geom;
        }
        else if (solid.Geom is TransformationGeom placed)
            placed.Transformer = transformer;
        else
            solid.Geom = new TransformationGeom(solid.Geom as IGetStl) { Transformer = transformer };
        return Register($"{AnchorKey(anchor)}.geom-transform", transformer);
    }

    /// <summary>The type name of the anchor's geometry; "None" when it has none.</summary>
    public string GeomType(Anchor anchor) => SolidOf(anchor).Geom?.GetType().Name ?? "None";

    /// <summary>Registers the anchor's geometry again under its key, so readers of the key see the geometry as it is.</summary>
    public void RefreshGeomCache(Anchor anchor) => Register($"{AnchorKey(anchor)}.geom", SolidOf(anchor).Geom);

    /// <summary>The colour of the anchor's solid.</summary>
    public AnchorRgbDto GetRgb(Anchor anchor)
    {
        if (!HasSolid(anchor))
            return new AnchorRgbDto();
        var rgb = Solids[anchor].Rgb;
        return new AnchorRgbDto
        {
            HasSolid = true,
            Rgb = rgb is { } c ? $"#{Byte(c.x):x2}{Byte(c.y):x2}{Byte(c.z):x2}" : "",
        };

        static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
    }

    /// <summary>Sets the colour of the anchor's solid from <c>#rrggbb</c>; empty gives it back its holder's colour.</summary>
    public void SetRgb(Anchor anchor, string rgb)
    {
        var solid = SolidOf(anchor);
        var text = rgb?.Trim().TrimStart('#') ?? "";
        if (text.Length == 0)
        {
            solid.Rgb = null;
            return;
        }
        if (text.Length != 6 || !int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
            throw TopologyEditRefusal.BadRequest($"'{rgb}' is not a colour of the form #rrggbb.");
        solid.Rgb = new vec3d_t(((value >> 16) & 0xff) / 255.0, ((value >> 8) & 0xff) / 255.0, (value & 0xff) / 255.0);
    }

    // ===== Contracts =====

    /// <summary>The anchor as an edit returns it.</summary>
    public MechanismAnchorDto ToDto(Anchor anchor) => new()
    {
        Guid = anchor.Guid.ToString(),
        Name = anchor.Name ?? "",
        AsmbGuid = anchor.Parent?.Guid.ToString() ?? "",
        HasSolid = HasSolid(anchor),
    };

    /// <summary>The branch as an edit returns it.</summary>
    public MechanismBranchDto ToDto(Branch branch) => new()
    {
        Guid = branch.Guid.ToString(),
        Name = branch.Name ?? "",
        FletchAnchorGuid = branch.Fletch.Guid.ToString(),
        ArrowAnchorGuid = branch.Arrow.Guid.ToString(),
        TransformerType = branch.Transformer?.GetType().Name ?? "",
        IsErrorTerm = branch.IsErrorTerm,
    };

    // ===== Helpers =====

    private Solid Hang(Anchor anchor)
    {
        if (!SolidsAllowed)
        {
            var typeName = Mechanism.GetType().Name;
            throw TopologyEditRefusal.Conflict($"A {typeName} hangs no solids on its anchors.", ApiError.SolidsNotAllowed(typeName));
        }
        if (_hangSolid != null)
            return _hangSolid(anchor);
        var solid = new Solid();
        Solids[anchor] = solid;
        return solid;
    }

    private Solid SolidOf(Anchor anchor) =>
        HasSolid(anchor)
            ? Solids[anchor]
            : throw TopologyEditRefusal.Conflict($"The anchor [{anchor}] carries no solid; enable its geometry first.");

    private string Register(string key, object value)
    {
        if (value == null)
        {
            IndexService.TryRemove(key, out _);
            return "";
        }
        IndexService[key] = value;
        return key;
    }

    private string AnchorKey(Anchor anchor) => $"{KeyPrefix}.anchor.{anchor.Guid}";

    private string TransformerKey(Branch branch) => $"{KeyPrefix}.branch.{branch.Guid}.transformer";

    private static string CheckedName(string name) =>
        string.IsNullOrWhiteSpace(name) ? throw TopologyEditRefusal.BadRequest("A name is required.") : name.Trim();

    private string NextName(string stem)
    {
        var names = Asmb.DescendantAnchors().Select(anchor => anchor.Name).ToHashSet();
        for (int i = 1; ; i++)
            if (!names.Contains($"{stem}{i}"))
                return $"{stem}{i}";
    }
}
