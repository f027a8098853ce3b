/*
 * Exposes HTTP endpoints that create StaticTranslation objects, store them in the shared
 * IndexService under a string key, and later read or change them by that key. Each create call
 * returns the key that Get and UpdateTrans need, so a create has to come first.
 */
using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Net.WebSockets;

using Hi.Mech.Topo;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.StaticFiles;

using System.Threading.Tasks;

using SyleMex_webservice.Common;

using IndexService = SyleMex_webservice.Common.IndexService;

namespace SyleMex_webservice.Mech.Topo;


[ApiController]
[Route("api/[Controller]")]
[HeldToProjectGeneration]
[RefuseSolidEditWhilePlayerLocked("staticTranslationKey")]
public class StaticTranslationController : ControllerBase
{
    private IndexService IndexService { get; }

    public StaticTranslationController(IndexService indexService)
    {
        this.IndexService = indexService;
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> New(
        string key)
    {
        // A caller that omits the key gets a fresh GUID string, so each unnamed create makes a
        // distinct entry.
        key ??= Guid.NewGuid().ToString();
        this.IndexService[key] = new Hi.Mech.Topo.StaticTranslation();
        return this.Ok(key);
    }

    [HttpPost("[action]")]
    public async Task<ActionResult<string>> NewWithValue(
        string key = null,
        double x = default,
        double y = default,
        double z = default)
    {
        key ??= Guid.NewGuid().ToString();
        this.IndexService[key] = new Hi.Mech.Topo.StaticTranslation(x, y, z);
        return this.Ok(key);
    }

    [HttpGet("[action]")]
    public async Task<ActionResult<object>> Get(
        string staticTranslationKey)
    {
        // TryGetValue returns a non-null ActionResult when the lookup fails, and that result goes
        // back to the caller as is; only a null result lets the found object be used.
        if (this.IndexService.TryGetValue(this, staticTranslationKey, out Hi.Mech.Topo.StaticTranslation staticTranslation) is { } r)
        {
            return r;
        }

        return this.Ok(staticTranslation?.ToPresentDto());
    }

    [HttpPost("[action]")]
    public async Task<ActionResult> UpdateTrans(
        string staticTranslationKey, double x, double y, double z)
    {
        if (this.IndexService.TryGetValue(this, staticTranslationKey, out Hi.Mech.Topo.StaticTranslation staticTranslation) is { } r)
        {
            return r;
        }

        // All three axes are replaced together; for example x=1, y=0, z=2 sets the translation to
        // (1, 0, 2) whatever its previous value was.
        staticTranslation.Trans = new(x, y, z);
        return this.Ok();
    }
}
