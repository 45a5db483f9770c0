/*
 * Stand-in for DirectOutput's toys and colors. A LedStrip is a matrix of layers keyed by layer
 * number; Render blends them in ascending order by alpha over black and scales by Brightness.
 */
using System;
using System.Collections.Generic;
using DirectOutput.General.Color;

namespace DirectOutput.General.Color {
    public class RGBAColor {
        public int Red { get; set; }
        public int Green { get; set; }
        public int Blue { get; set; }
        public int Alpha { get; set; }
        public RGBAColor(int red, int green, int blue, int alpha) { Red = red; Green = green; Blue = blue; Alpha = alpha; }
    }
}

namespace DirectOutput.Cab.Toys {
    public interface IMatrixToy<T> {
        int Width { get; }
        int Height { get; }
        T[,] GetLayer(int layerNr);
    }

    public interface IRGBAToy {
        string Name { get; }
    }
}

namespace DirectOutput.Cab.Toys.Hardware {
    public class LedStrip : IMatrixToy<RGBAColor> {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int FirstLedNumber { get; set; } = 1;
        public string OutputControllerName { get; set; }
        public string LedStripArrangement { get; set; } = "LeftRightTopDown";
        public string ColorOrder { get; set; } = "RGB";
        /// <summary>
        /// Percent of full output.
        /// </summary>
        public int Brightness { get; set; } = 100;
        public SortedDictionary<int, RGBAColor[,]> Layers { get; } = new SortedDictionary<int, RGBAColor[,]>();

        /// <summary>
        /// Adds the layer, filled with transparent black, when it is missing.
        /// </summary>
        public RGBAColor[,] GetLayer(int layerNr) {
            RGBAColor[,] layer;
            if (Layers.TryGetValue(layerNr, out layer)) return layer;
            layer = new RGBAColor[Width, Height];
            for (int x = 0; x < Width; x++) for (int y = 0; y < Height; y++) layer[x, y] = new RGBAColor(0, 0, 0, 0);
            Layers.Add(layerNr, layer);
            return layer;
        }

        /// <summary>
        /// Three values per pixel, pixel (x, y) at index y * Width + x.
        /// </summary>
        internal byte[] Render() {
            byte[] values = new byte[Width * Height * 3];
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++) {
                    double red = 0, green = 0, blue = 0;
                    foreach (RGBAColor[,] layer in Layers.Values) {
                        RGBAColor color = layer[x, y];
                        double alpha = color.Alpha / 255.0;
                        red = color.Red * alpha + red * (1 - alpha);
                        green = color.Green * alpha + green * (1 - alpha);
                        blue = color.Blue * alpha + blue * (1 - alpha);
                    }
                    int index = (y * Width + x) * 3;
                    values[index] = Scale(red); values[index + 1] = Scale(green); values[index + 2] = Scale(blue);
                }
            return values;
        }
        private byte Scale(double value) { return (byte)Math.Max(0, Math.Min(255, Math.Round(value * Brightness / 100))); }
    }

    public class RGBLed : IRGBAToy {
        public string Name { get; set; }
        public string OutputControllerName { get; set; }
    }
}
