/*
 * Loads embedded manifest resources from a given assembly as text, as a SkiaSharp bitmap or as a
 * typeface. Each resource name is built from the assembly's simple name, a dot, then the given
 * name. A missing resource gives an empty string, or null for bitmaps and fonts, rather than an
 * exception.
 */
using System.IO;
using System.Reflection;
using SkiaSharp;

namespace _lanleMex
{
    public static class ResourceHelper
    {
        public static string Read(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(GetPath(assembly, name)))
            {
                if (stream != null)
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }

            return string.Empty;
        }

        public static SKBitmap ReadBitmap(Assembly assembly, string name)
        {
            using (Stream stream = assembly.GetManifestResourceStream(GetPath(assembly, name)))
            {
                if (stream != null)
                {
                    using (var reader = new StreamReader(stream))
                    {
                        // Decoding reads the stream directly, and it finishes before the using
                        // block disposes the stream.
                        return SKBitmap.Decode(stream);
                    }
                }
            }

            return null;
        }

        public static SKTypeface GetFont(Assembly assembly, string fontName)
        {
            string filename = GetPath(assembly, fontName);

            // This stream isn't disposed here; it is handed to SKTypeface.FromStream.
            Stream stream = assembly.GetManifestResourceStream(filename);
            if (stream == null)
            {
                return null;
            }

            return SKTypeface.FromStream(stream);
        }

        private static string GetPath(Assembly assembly, string name)
        {
            // Example: an assembly named Demo and the name fonts.a.ttf give Demo.fonts.a.ttf.
            string path = assembly.GetName().Name + "." + name;
            // An assembly name that starts with a digit gets an underscore prefix, so "lanleMex"
            // resolves as "_lanleMex".
            if (char.IsDigit(path[0]))
            {
                path = "_" + path;
            }

            return path;
        }
    }
}
