/*
 * Keeps Box3d objects in the shared IndexService under string keys and exposes them over HTTP. New
 * or NewWithValue stores a box and returns its key, which Get and the three Update actions then
 * take as box3dKey. Each of those actions first looks the key up through IndexService.TryGetValue;
 * if that yields a result, it is returned as the response and the box is left untouched. The
 * Update actions replace the whole Box, by min/max corners, by min corner plus size, or by center
 * plus size.
 */
using System.Threading.Tasks;
using Hi.Geom;
using Microsoft.AspNetCore.Mvc;
using SyleMex_webservice.Common;

namespace SyleMex_webservice.Geom
{
    [ApiController]
    [Route("api/[Controller]")]
    [HeldToProjectGeneration]
    [RefuseSolidEditWhilePlayerLocked("box3dKey")]
    public class Box3dController : ControllerBase
    {
        private IndexService IndexService { get; }

        public Box3dController(IndexService indexService) => IndexService = indexService;

        [HttpPost("[action]")]
        public async Task<ActionResult<string>> New(string key = null)
        {
            // Only a null key gets a fresh GUID; any other key, including an empty string, is used
            // exactly as given.
            key = key ?? System.Guid.NewGuid().ToString();
            IndexService[key] = new Box3d();
            return Ok(key);
        }

        [HttpPost("[action]")]
        public async Task<ActionResult<string>> NewWithValue(string key = null, double minX = -50.0, double minY = -50.0, double minZ = -50.0,
                                                             double maxX = 50.0, double maxY = 50.0, double maxZ = 50.0)
        {
            key = key ?? System.Guid.NewGuid().ToString();
            IndexService[key] = new Box3d(minX, minY, minZ, maxX, maxY, maxZ);
            return Ok(key);
        }

        [HttpGet("[action]")]
        public async Task<ActionResult<object>> Get(string box3dKey)
        {
            // A non-null result from the lookup is returned in place of the DTO, so box3d is read
            // only when the result is null.
            if(IndexService.TryGetValue(this, box3dKey, out Box3d box3d) is { } br)
                return br;

            return Ok(box3d.ToPresentDto());
        }

        [HttpPost("[action]")]
        public async Task<ActionResult> Update(string box3dKey, double minX, double minY, double minZ, double maxX, double maxY, double maxZ)
        {
            if(IndexService.TryGetValue(this, box3dKey, out Box3d box3d) is { } br)
                return br;

            box3d.Box = new box3d_t(new vec3d_t(minX, minY, minZ), new vec3d_t(maxX, maxY, maxZ));
            return Ok();
        }

        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateByMinDimension(string box3dKey, double minX, double minY, double minZ, double dimX, double dimY, double dimZ)
        {
            if(IndexService.TryGetValue(this, box3dKey, out Box3d box3d) is { } br)
                return br;

            // The max corner is min plus size: min (0,0,0) with dim (10,20,30) gives max
            // (10,20,30).
            box3d.Box = new box3d_t(new vec3d_t(minX, minY, minZ), new vec3d_t(minX + dimX, minY + dimY, minZ + dimZ));
            return Ok();
        }

        [HttpPost("[action]")]
        public async Task<ActionResult> UpdateByCenterDimension(string box3dKey, double centerX, double centerY, double centerZ,
                                                                double dimX, double dimY, double dimZ)
        {
            if(IndexService.TryGetValue(this, box3dKey, out Box3d box3d) is { } br)
                return br;

            vec3d_t center = new vec3d_t(centerX, centerY, centerZ);
            // Half of each size goes on either side of the center: center (0,0,0) with dim
            // (100,40,10) gives min (-50,-20,-5) and max (50,20,5).
            vec3d_t halfDim = new vec3d_t(dimX / 2.0, dimY / 2.0, dimZ / 2.0);
            box3d.Box = new box3d_t(center - halfDim, center + halfDim);
            return Ok();
        }
    }
}
