/*
 * Renders SVG icons embedded as assembly resources into square bitmaps and caches them by resource
 * path, colour and width. Load reads from the fa.images resources after stripping an "fa-" prefix;
 * LoadOther reads from fa.other and can skip padding. Colours other than black are applied by
 * repainting each fill, colour and stroke that is not None. Padded icons are drawn at least 50
 * pixels wide, then scaled into a white square with a 2-pixel margin, and pixels of the margin
 * colour become transparent. ToControlImage turns a result into a WPF Image through a PNG stream.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using Svg;
using System.Drawing.Drawing2D;

namespace Pelbedex.TM1.fa
{
    public static class FontAwesome
    {
        /// <summary>
        /// Margin in pixels on each side of a padded icon; both the draw width and Resize subtract
        /// it twice.
        /// </summary>
        static int _padding = 2;
        /// <summary>
        /// Equal keys return the same Image instance rather than a new one.
        /// </summary>
        static Dictionary<string, Image> _cache = new Dictionary<string, Image>();

        public static Image Load(string name)
        {
            return Load(name, Color.Black, 32);
        }

        public static Image Load(string name, Color color)
        {
            return Load(name, color, 32);
        }

        public static Image Load(string name, int width)
        {
            return Load(name, Color.Black, width);
        }

        public static Image LoadOther(string name, int width, bool pad = true)
        {
            return LoadOther(name, Color.Black, width, pad);
        }

        public static Image LoadOther(string name, Color color, int width, bool pad = true)
        {
            var path = "Pelbedex.TM1.fa.other." + name + ".svg";
            // For example, the red 32-pixel icon's key is the resource path followed by "Color
            // [Red]" and "32".
            var key = path + color.ToString() + width.ToString();

            if (_cache.ContainsKey(key))
            {
                return _cache[key];
            }

            using (var stream = Assembly.GetAssembly(typeof(FontAwesome)).GetManifestResourceStream(path))
            {
                var doc = SvgDocument.Open<SvgDocument>(stream);

                // For black, recolouring is skipped and the SVG keeps its own colours.
                if (color != Color.Black)
                {
                    processNodes(doc.Descendants(), new SvgColourServer(color));
                }

                Image image = null;
                if (pad)
                {
                    // Example: width 32 gives 28, which is raised to 50. The SVG is drawn 50 wide,
                    // with height 0 so it follows the aspect ratio, then scaled back to 28 inside
                    // the 32 square.
                    var resizeWidth = width - _padding * 2;
                    if (resizeWidth < 50)
                    {
                        resizeWidth = 50;
                    }
                    var drawn = doc.Draw(resizeWidth, 0);
                    image = Resize(drawn, width);
                    // The intermediate bitmap is disposed once Resize has copied it into the
                    // result.
                    drawn.Dispose();
                }
                else
                {
                    // Without padding, the SVG is drawn straight onto a transparent width-by-width
                    // bitmap, with no white fill and no margin.
                    image = new Bitmap(width, width, PixelFormat.Format32bppArgb);
                    doc.Draw((Bitmap) image);
                }
                _cache.Add(key, image);

                return image;
            }
        }

        public static Image Load(string name, Color color, int width)
        {
            // "fa-save" and "save" map to the same resource path, so they share one cache entry.
            if (name.StartsWith("fa-"))
            {
                name = name.Substring(3);
            }

            var path = "Pelbedex.TM1.fa.images." + name + ".svg";
            var key = path + color.ToString() + width.ToString();

            if (_cache.ContainsKey(key))
            {
                return _cache[key];
            }

            using (var stream = Assembly.GetAssembly(typeof(FontAwesome)).GetManifestResourceStream(path))
            {
                var doc = SvgDocument.Open<SvgDocument>(stream);

                if (color != Color.Black)
                {
                    processNodes(doc.Descendants(), new SvgColourServer(color));
                }

                var resizeWidth = width - _padding * 2;
                if (resizeWidth < 50)
                {
                    resizeWidth = 50;
                }

                var drawn = doc.Draw(resizeWidth, 0);
                var image = Resize(drawn, width);
                drawn.Dispose();

                _cache.Add(key, image);

                return image;
            }
        }

        /// <summary>
        /// OnLoad decodes the PNG straight away, so the BitmapImage still works after the memory
        /// stream is disposed.
        /// </summary>
        public static System.Windows.Controls.Image ToControlImage(this Image image)
        {
            using (var memory = new MemoryStream())
            {
                image.Save(memory, ImageFormat.Png);
                memory.Position = 0;

                var bitmapImage = new System.Windows.Media.Imaging.BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                bitmapImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();

                return new System.Windows.Controls.Image { Source = bitmapImage };
            }
        }

        /// <summary>
        /// Walks the element tree and replaces every fill, colour and stroke that is not None; None
        /// paints are kept, so unpainted areas stay unpainted.
        /// </summary>
        static void processNodes(IEnumerable<SvgElement> nodes, SvgPaintServer colorServer)
        {
            foreach (var node in nodes)
            {
                if (node.Fill != SvgPaintServer.None)
                {
                    node.Fill = colorServer;
                }
                if (node.Color != SvgPaintServer.None)
                {
                    node.Color = colorServer;
                }
                if (node.Stroke != SvgPaintServer.None)
                {
                    node.Stroke = colorServer;
                }
                processNodes(node.Descendants(), colorServer);
            }
        }

        static Image Resize(Image source, int width)
        {
            var result = new Bitmap(width, width);
            using (Graphics g = Graphics.FromImage(result))
            {
                using (var br = new SolidBrush(Color.FromArgb(255, 255, 255)))
                {
                    // A white background gives the margin and the empty parts of the icon one
                    // known colour, which MakeTransparent then removes.
                    g.FillRectangle(br, 0, 0, result.Width, result.Height);
                }

                g.InterpolationMode = InterpolationMode.HighQualityBicubic;

                var newWidth = width - _padding * 2;
                // Height follows the source's aspect ratio: at width 32, a 50x50 source is drawn
                // 28x28 at (2,2), and a 50x40 source is drawn 28x22.
                var newHeight = ((double)source.Height / (double)source.Width) * newWidth;
                g.DrawImage(source, _padding, _padding, newWidth, (int)Math.Round(newHeight));

                // Pixel (1,1) lies in the margin, so it holds the white fill; every pixel of
                // exactly that colour, including any inside the icon, becomes transparent.
                result.MakeTransparent(result.GetPixel(1, 1));

                return result;
            }
        }
    }
}
