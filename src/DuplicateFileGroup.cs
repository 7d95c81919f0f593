/*
 * Holds one group of paths sharing a hash and size, with one path recorded as the keeper.
 */
using System.Collections.Generic;

namespace BelmeFen
{
    internal sealed class DuplicateFileGroup
    {
        internal string Hash { get; set; } = "";
        internal long Size { get; set; }
        internal List<string> Paths { get; set; } = new List<string>();
        internal string KeeperPath { get; set; } = "";
    }
}
