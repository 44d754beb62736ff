/*
 * Holds the layout of an icon sprite sheet: an image path, a grid size and a list of keyed icon
 * positions, each with its own size.
 */
using Microsoft.VisualBasic;
using Newtonsoft.Json;

namespace SOLRONIX.ElementEditorFolder
{
    public class SpriteSheetIcon
    {
        public string Key { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; } = 64;
        public int Height { get; set; } = 64;
    }

    public class SpriteSheetConfig
    {
        public string ImagePath { get; set; }
        public int IconWidth { get; set; } = 64;
        public int IconHeight { get; set; } = 64;
        /// <summary>
        /// Unset values keep these defaults, so a config that gives only ImagePath describes 64 by
        /// 64 icons on a 17 by 24 grid.
        /// </summary>
        public int GridWidth { get; set; } = 17;
        public int GridHeight { get; set; } = 24;
        public List<SpriteSheetIcon> Icons { get; set; } = new List<SpriteSheetIcon>();
    }
}
