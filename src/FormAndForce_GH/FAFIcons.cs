using System.Collections.Generic;
using System.Drawing;

namespace FormAndForce_GH
{
    /// <summary>
    /// Component icons by number. The repository holds no artwork, so each is a blank 24 by 24
    /// placeholder, made once per number.
    /// </summary>
    internal static class FAFIcons
    {
        public enum Kind { Bar = 1, Load, Model, Support }

        public enum Id { Solver = 5 }

        private static readonly Dictionary<int, Bitmap> Icons = new Dictionary<int, Bitmap>();

        public static Bitmap Get(int index)
        {
            if (!Icons.TryGetValue(index, out Bitmap icon))
                Icons[index] = icon = new Bitmap(24, 24);
            return icon;
        }

        public static Bitmap Get(Kind kind) => Get((int)kind);

        public static Bitmap Get(Id id) => Get((int)id);
    }
}
