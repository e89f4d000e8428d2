/*
 * Carries a cube's schema and data update times and its dimensions; DimensionCount is set on its
 * own, not counted from Dimensions.
 */
using System;

namespace Pelbedex.TM1.API
{
    public class Cube: NameResult
    {
        public DateTime LastSchemaUpdate { get; set; }

        public DateTime LastDataUpdate { get; set; }

        public Dimension[] Dimensions { get; set; }

        public bool HasSandboxDimension { get; set; }

        public int DimensionCount { get; set; }
    }
}
