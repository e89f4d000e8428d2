/*
 * Renders icons stored as SVG resources inside the assembly into bitmaps, optionally recoloured,
 * and converts them to WPF image controls. Each name maps to a resource path under an images or
 * other folder. Every rendered result is kept in a static cache keyed by path, colour and width,
 * so a repeat request returns the same Image instance. Padded renders draw the SVG large, then
 * Resize scales it onto a square with a two-pixel margin and makes the white backdrop transparent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Svg;

namespace Pelbedex.TM1.fa
{
    public static class FontAwesome
    {
        public static System.Drawing.Image Load(String name)
        {
            return Load(name, Color.Black);
        }
        public static System.Drawing.Image Load(String name, Color color)
        {

            return Load(name, color, 32);
        }

        public static System.Drawing.Image Load(String name, int width)
        {
            return Load(name, Color.Black, width);
        }

        public static System.Drawing.Image LoadOther(String name, int width, bool pad = true)
        {
            return LoadOther(name, Color.Black, width, pad);
        }

        public static System.Drawing.Image LoadOther(String name, Color color, int width, bool pad = true)
        {

            var path = "Pelbedex.TM1.fa.other." + name + ".svg";
            var cachePath = path + color.ToString() + width.ToString();

            // A cached image is shared by every caller asking for the same key, so callers must
            // not dispose or alter it.
            if (_cache.ContainsKey(cachePath))
            {
                return _cache[cachePath];
            }


            using (var stream = Assembly.GetAssembly(typeof(FontAwesome)).GetManifestResourceStream(path))
            {
                var svg = SvgDocument.Open<SvgDocument>(stream);
                // Black leaves the SVG's own paints untouched; any other colour replaces every
                // paint that is set.
                if (color != Color.Black)
                {
                    processNodes(svg.Descendants(), new SvgColourServer(color));
                }

                System.Drawing.Image image = null;
                if (pad)
                {
                    int drawSize = width - _padding * 2;
                    // Example: width 32 gives 32 - 4 = 28, which is raised to 50; Resize then
                    // scales the larger render down to 28 pixels.
                    if (drawSize < 50) drawSize = 50;// ensure a resonable render quality
                    var drawn = svg.Draw(drawSize, 0);
                    image = Resize(drawn, width);
                    drawn.Dispose();
                }
                else
                {
                    // Unpadded icons are drawn straight onto a transparent square of the requested
                    // width, with no white backdrop and no margin.
                    image = new Bitmap(width, width, PixelFormat.Format32bppArgb);
                    svg.Draw((Bitmap)image);
                }
                _cache.Add(cachePath, image);
                return image;
            }
        }


        public static System.Drawing.Image Load(String name, Color color, int width)
        {
            // A leading "fa-" is dropped, so "fa-cog" and "cog" load the same resource and share a
            // cache entry.
            if (name.StartsWith("fa-")) name = name.Substring(3);

            var path = "Pelbedex.TM1.fa.images." + name + ".svg";
            var cachePath = path + color.ToString() + width.ToString();

            if (_cache.ContainsKey(cachePath))
            {
                return _cache[cachePath];
            }


            using (var stream = Assembly.GetAssembly(typeof(FontAwesome)).GetManifestResourceStream(path))
            {
                var svg = SvgDocument.Open<SvgDocument>(stream);
                if (color != Color.Black)
                {
                    processNodes(svg.Descendants(), new SvgColourServer(color));
                }

                int drawSize = width - _padding * 2;
                if (drawSize < 50) drawSize = 50;// ensure a resonable render quality
                var drawn = svg.Draw(drawSize, 0);

                // make background white instead of transparent and pad all sides
                System.Drawing.Image image = Resize(drawn, width);
                drawn.Dispose();
                _cache.Add(cachePath, image);
                return image;
            }
        }

        public static System.Windows.Controls.Image ToControlImage(this System.Drawing.Image image)
        {
            using (var ms = new MemoryStream())
            {
                image.Save(ms, ImageFormat.Png);

                // The stream is rewound after writing so the decoder reads from the start.
                ms.Position = 0;

                var source = new BitmapImage();
                source.BeginInit();
                source.StreamSource = ms;
                // OnLoad decodes the whole stream during EndInit, so the image stays usable after
                // the using block disposes the stream.
                source.CacheOption = BitmapCacheOption.OnLoad;
                source.EndInit();

                return new System.Windows.Controls.Image() { Source = source };
            }
        }


        private static int _padding = 2;

        /// <summary>
        /// Entries are never removed, so every distinct name, colour and width combination is held
        /// for the life of the process.
        /// </summary>
        private static Dictionary<string, System.Drawing.Image> _cache = new Dictionary<string, System.Drawing.Image>();


        private static void processNodes(System.Collections.Generic.IEnumerable<SvgElement> nodes, SvgPaintServer colorServer)
        {
            foreach (var node in nodes)
            {
                // Paints set to None are left alone, so parts meant to be unfilled or unstroked
                // stay that way after recolouring.
                if (node.Fill != SvgPaintServer.None)
                    node.Fill = colorServer;
                if (node.Color != SvgPaintServer.None)
                    node.Color = colorServer;
                if (node.Stroke != SvgPaintServer.None)
                    node.Stroke = colorServer;

                // recursive!
                processNodes(node.Descendants(), colorServer);
            }
        }

        // return a new image padded on all sides, with the background made transparent
        private static System.Drawing.Image Resize(System.Drawing.Image source, int width)
        {
            Bitmap image = new Bitmap(width, width);
            using (Graphics graphics = Graphics.FromImage(image))
            {
                // draw white background
                using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(255, 255, 255)))
                {
                    // The backdrop must be one colour so that the later transparency pass, which
                    // samples pixel 1,1 inside the margin, removes all of it; any pure white pixel
                    // inside the icon is removed along with it.
                    graphics.FillRectangle(brush, 0, 0, image.Width, image.Height);
                }

                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

                int newWidth = width - _padding * 2;
                // The height follows the source's aspect ratio. Example: width 32 gives a 28-pixel
                // target, and a 50 by 40 source has ratio 0.8, so it is drawn 28 by 22 (22.4
                // rounded) at offset 2,2.
                double ratio = (double)source.Height / (double)source.Width;
                double newHeight = ratio * newWidth;

                // the _padding is the offset of the left side and top side of the source image
                graphics.DrawImage(source, _padding, _padding, newWidth, (int)(Math.Round(newHeight)));

                // make the white background colour, taken from a corner pixel, transparent
                image.MakeTransparent(image.GetPixel(1, 1));

                return image;
            }
        }
    }
}
