/*
 * Encodes images as JPEG at quality 100, either into a new memory stream or straight to a file. It
 * also checks whether bytes or base64 text decode as an image by trying to load them. Both
 * encoders find the JPEG codec through GetEncoder, which matches codecs by the format's GUID, and
 * pass a single quality parameter.
 */
using System.Drawing.Imaging;
using System.Runtime.Versioning;

#pragma warning disable ReSharper disable All

namespace ProfileUnity.Public.Extensions
{
    public static partial class ImageExtensions
    {
        public static Stream ConvertToJpeg(
                this System.Drawing.Image value
            )
        {
            Stream stream = new MemoryStream();
            var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(
                    Encoder.Quality,
                    100L
                );

            // The position is left after the written bytes, so a caller reading the stream back
            // must seek to 0 first; the caller owns the stream and disposes it.
            value.Save(stream, GetEncoder(ImageFormat.Jpeg), parameters);
            return stream;
        }

        [SupportedOSPlatform("windows")]
        public static bool IsValidImage(
                byte[] bytes
            )
        {
            try
            {
                using (MemoryStream ms = new MemoryStream(bytes)) //convert
                {
                    // The loaded image is not kept; only whether decoding throws matters.
                    System.Drawing.Image.FromStream(ms); //open
                }
            }
            catch (ArgumentException)
            {
                // Only an ArgumentException, which FromStream raises for data it cannot read as an
                // image, becomes false; any other exception reaches the caller.
                return false;
            }

            return true;
        }
        
        [SupportedOSPlatform("windows")]
        public static bool IsValidImage(
            this string base64String
        )
        {
            try
            {
                // Malformed base64 throws FormatException here, and the catch-all below turns it
                // into false just like undecodable image data.
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(base64String))) //convert
                {
                    System.Drawing.Image.FromStream(ms); //open
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        [SupportedOSPlatform("windows")]
        public static void SaveToJpeg(
                this System.Drawing.Image value,
                string filename
            )
        {
            var parameters = new EncoderParameters(1);
            parameters.Param[0] = new EncoderParameter(
                    Encoder.Quality,
                    100L
                );

            value.Save(filename, GetEncoder(ImageFormat.Jpeg), parameters);
        }

        [SupportedOSPlatform("windows")]
        private static ImageCodecInfo? GetEncoder(
                ImageFormat format
            )
        {
            // Returns null when no installed codec has this format ID.
            return ImageCodecInfo.GetImageDecoders()
                                 .FirstOrDefault(
                                          codec =>
                                              codec.FormatID
                                             == format.Guid
                                      );
        }
    }
}
