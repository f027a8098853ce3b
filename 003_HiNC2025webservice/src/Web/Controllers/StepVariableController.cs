/*
 * Request shapes for step-variable calls: a full definition with key, name, unit, format and body;
 * a body alone; and a preview that adds an optional step index. All members are nullable, so
 * fields missing from a request are left null.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

using Hi.MachiningProcs;
using Hi.CutterLocations.ClStrips;

namespace SyleMex_webservice.Execution;

public class StepVariableRequest {
    public string? Key { get; set; }
    public string? Name { get; set; }
    public string? Unit { get; set; }
    public string? Format { get; set; }
    public string? Body { get; set; }
}

public class StepVariableBodyRequest {
    public string? Body { get; set; }
}

public class StepVariablePreviewRequest {
    public string? Body { get; set; }
    public string? Format { get; set; }
    public string? Unit { get; set; }
    public int? StepIndex { get; set; }
}
