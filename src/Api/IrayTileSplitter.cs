/*
 * Returns a single tile covering the whole image with inclusive corners, whatever the strategy:
 * 1920×1080 gives bl (0,0) and tr (1919,1079).
 */
using System.Collections.Generic;
using Daldarix.Common.Base.Types;
using Daldarix.Common.Interfaces.Raytrace;
using Daldarix.Common.Interfaces.System;
using Tile = Daldarix.Common.Interfaces.Raytrace.Tile;

namespace Daldarix.Raytrace.Iray.Adapter.Api
{
    internal class IrayTileSplitter : ITileSplitter
    {
        public List<Tile> SplitTiles(TilingStrategy strategy, Int2 resolution)
        {
            var tile = new Tile
            {
                bl = new Int2(0, 0),
                tr = new Int2(resolution.X - 1, resolution.Y - 1)
            };

            return new List<Tile> {tile};
        }
    }
}
