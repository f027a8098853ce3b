/*
 * Exposes a TransformationGeom, a geometry slot paired with a transformer slot, over HTTP by
 * string key. New stores an empty instance under a key. Later actions find it with
 * IndexService.TryGetValue, and return that call's result whenever it is non-null. Actions that
 * create or expose a slot value also store that value under a derived key ("<key>-Geom" or
 * "<key>-Transformer"), so other endpoints can reach it. Type names select which concrete class to
 * build, and "None", "" or null clear the slot.
 */
using Hi.Common;
using Hi.Geom;
using Hi.Mech.Topo;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Threading.Tasks;

using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom
{
    [ApiController]
    [Route("api/[Controller]")]
    [HeldToProjectGeneration]
    [RefuseSolidEditWhilePlayerLocked("transformationGeomKey")]
    public class TransformationGeomController(IndexService indexService) : ControllerBase
    {
        /// <summary>
        /// Every action reads and writes entries through this indexer by string key.
        /// </summary>
        IndexService IndexService { get; } = indexService;

        [HttpPost("[action]")]
        public async Task<ActionResult<string>> New(string key = null)
        {
            // A key from the caller is used as is, and without one a new GUID string becomes the
            // key.
            key ??= Guid.NewGuid().ToString();

            IndexService[key] = new TransformationGeom();
            return Ok(key);
        }

        [HttpGet("[action]")]
        public async Task<ActionResult<object>> Get(string transformationGeomKey)
        {
            // A non-null tryResult is the response for a missing or mismatched key, so code after
            // this check can use transformationGeom.
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            // Gives a summary instead of the object itself, and reports an empty slot as false or
            // "None".
            return Ok(new {
                TypeName = "TransformationGeom",
                GeomSet = transformationGeom?.Geom != null,
                GeomType = transformationGeom?.Geom?.KindName() ?? "None",
                TransformerSet = transformationGeom?.Transformer != null,
                TransformerType = transformationGeom?.Transformer?.KindName() ?? "None",
            });
        }

        /// <summary>
        /// This opts out of the class-level refusal because the action normally only reads state.
        /// </summary>
        [HttpPost("[action]")]
        [SyleMex_webservice.Common.AllowWhilePlayerLocked]
        public async Task<ActionResult<string>> IndexGeom(string transformationGeomKey)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            if (transformationGeom.Geom == null)
            {
                // An empty geometry slot is reported as "" rather than as an error, and nothing is
                // indexed.
                return Ok("");
            }
            // For the key "abc" this gives "abc-Geom", the same key that CreateGeom and
            // SetGeomTransform use.
            var resultKey = $"{transformationGeomKey}-Geom";
            IndexService[resultKey] = transformationGeom.Geom;
            return Ok(resultKey);
        }

        [HttpPost("[action]")]
        [SyleMex_webservice.Common.AllowWhilePlayerLocked]
        public async Task<ActionResult<string>> IndexTransformer(string transformationGeomKey)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            // With no transformer yet, a NoTransform is created so the caller always gets a key
            // back. This writes to the object, so the refusal that the attribute lifted is checked
            // here by hand first.
            if (transformationGeom.Transformer == null)
            {
                var refusal = RefuseSolidEditWhilePlayerLockedAttribute.Refusal(HttpContext, transformationGeomKey);
                if (refusal != null)
                    return refusal;

                transformationGeom.Transformer = new NoTransform();
            }
            var resultKey = $"{transformationGeomKey}-Transformer";
            IndexService[resultKey] = transformationGeom.Transformer;
            return Ok(resultKey);
        }

        [HttpPost("[action]")]
        public async Task<ActionResult<string>> CreateGeom(string transformationGeomKey, string geometryType)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            // If geometryType is not recognized, ArgumentException is thrown before the
            // assignment, so the existing Geom stays in place. This action does not catch that
            // exception.
            transformationGeom.Geom = geometryType switch
            {
                "Box3d" => new Box3d(),
                "Cylindroid" => new Cylindroid(),
                "StlFile" => new StlFile(),
                "GeomCombination" => new GeomCombination(),
                "TransformationGeom" => new TransformationGeom(),
                null or "None" or "" => null,
                _ => throw new ArgumentException("Unknown geometry type: " + geometryType),
            };
            // "None", "" or null clears the slot and returns "" with no new index entry.
            if (transformationGeom.Geom == null)
            {
                return Ok("");
            }

            var resultKey = $"{transformationGeomKey}-Geom";
            IndexService[resultKey] = transformationGeom.Geom;
            return Ok(resultKey);
        }

        [HttpPost("[action]")]
        public async Task<ActionResult<string>> SetGeomTransform(string transformationGeomKey, string transformerType)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            object newInner;
            try
            {
                // Apply gets the current inner geometry and a transformer type and returns the new
                // inner value. Its ArgumentException becomes 400 and its InvalidOperationException
                // becomes 409.
                newInner = GeomSlotTransform.Apply(transformationGeom.Geom, transformerType);
            }
            catch (ArgumentException ex)
            {
                return BadRequest(ex.Message);
            }
            catch (InvalidOperationException ex)
            {
                return Conflict(ex.Message);
            }

            // The slot only takes IGetStl, so any other non-null result is refused before the slot
            // is changed. Null is let through, and it empties the slot.
            if (newInner is not null and not IGetStl)
                return Conflict("A " + KindNameUtil.KindName(newInner) + " cannot be the inner geometry");
            transformationGeom.Geom = newInner as IGetStl;

            var resultKey = $"{transformationGeomKey}-Geom";
            // Reindex receives the "-Geom" key even when newInner is null, but the caller gets ""
            // in that case.
            GeomSlotTransform.Reindex(IndexService, resultKey, newInner);
            return Ok(newInner == null ? "" : resultKey);
        }

        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateTransformer(string transformationGeomKey, string transformerKey)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;
            // A null or empty transformerKey clears the transformer slot rather than failing.
            if (string.IsNullOrEmpty(transformerKey))
            {
                transformationGeom.Transformer = null;
                return Ok();
            }
            // This two-argument lookup returns a bool, so the 404 and 409 responses here are built
            // by this action.
            if (!IndexService.TryGetValue(transformerKey, out object indexedTransformer))
                return NotFound("Transformer key '" + transformerKey + "' not found");
            // The entry must implement ITransformer. When it does, that object is assigned to the
            // slot, and no new transformer is created.
            if (indexedTransformer is not ITransformer transformer)
                return Conflict("Key '" + transformerKey + "' is not an ITransformer");
            transformationGeom.Transformer = transformer;
            return Ok();
        }

        [HttpPost("[action]")]
        public async Task<ActionResult<string>> CreateTransformer(string transformationGeomKey, string transformerType)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            // Like CreateGeom, an unknown type name throws ArgumentException before the
            // assignment, and "None", "" or null clears the slot.
            transformationGeom.Transformer = transformerType switch
            {
                "StaticTranslation" => new StaticTranslation(),
                "StaticRotation" => new StaticRotation(),
                "StaticFreeform" => new StaticFreeform(),
                "DynamicTranslation" => new DynamicTranslation(),
                "DynamicRotation" => new DynamicRotation(),
                "GeneralTransform" => new GeneralTransform(),
                "NoTransform" => new NoTransform(),
                null or "None" or "" => null,
                _ => throw new ArgumentException("Unknown transformer type: " + transformerType),
            };
            if (transformationGeom.Transformer == null)
            {
                return Ok("");
            }

            // For the key "abc" this gives "abc-Transformer", the same key that IndexTransformer
            // returns.
            var resultKey = $"{transformationGeomKey}-Transformer";
            IndexService[resultKey] = transformationGeom.Transformer;
            return Ok(resultKey);
        }

        [HttpGet("[action]")]
        public async Task<ActionResult<string>> GetGeomType(string transformationGeomKey)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            // An empty slot gives "None", the same fallback that Get uses.
            return Ok(transformationGeom?.Geom?.KindName() ?? "None");
        }

        [HttpGet("[action]")]
        public async Task<ActionResult<string>> GetTransformerType(string transformationGeomKey)
        {
            var tryResult = IndexService.TryGetValue(this, transformationGeomKey, out TransformationGeom transformationGeom);
            if (tryResult != null)
                return tryResult;

            // An empty transformer slot gives "None". Unlike IndexTransformer, this does not
            // create a NoTransform.
            return Ok(transformationGeom?.Transformer?.KindName() ?? "None");
        }
    }
}
