using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
    /// <summary>
    /// Media items and their files. The file of a Media item is {GetApplicationRoot()}/{MediaDirectory}/{Id}/{Filename};
    /// the folder {GetApplicationRoot()}/{MediaDirectory}/{Id} is also where a package (SCORM, xAPI) is unpacked.
    /// </summary>
    public class MediaService : DataService<Media>, IMediaService
    {
        private readonly ISettingsService settings;

        public MediaService(ICacheService cache, ISettingsService settings) : base(cache, false)
        {
            this.settings = settings;
        }

        /// <summary>The folder the program runs in (the current directory).</summary>
        public static Task<string> GetApplicationRoot()
        {
            return Task.FromResult(Directory.GetCurrentDirectory());
        }

        /// <summary>The folder of the program's files (EmailTemplates/ is copied there).</summary>
        public static Task<string> GetExecutablePath()
        {
            return Task.FromResult(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        }

        public async Task<string> GetDirectory(Guid mediaId)
        {
            return Path.Combine(await GetApplicationRoot(), settings.MediaDirectory, mediaId.ToString().ToLower());
        }

        /// <summary>The stored bytes of a media item; null for a missing item or file.</summary>
        public async Task<byte[]> GetFileContents(Media media)
        {
            if (media?.Id == null || string.IsNullOrEmpty(media.Filename))
            {
                return null;
            }
            string path = Path.Combine(await GetDirectory(media.Id.Value), media.Filename);
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }

        public bool IsImage(Media media)
        {
            return media?.MimeType != null && media.MimeType.StartsWith("image/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An image scaled down to a width of size pixels, keeping its aspect (0 or a larger size: original width), in its own
        /// format; a JPEG is encoded at the given quality (0-100) when one is given. With neither: the bytes as stored.
        /// </summary>
        public async Task<byte[]> GetImageContents(Media media, int? size, int? quality)
        {
            byte[] bytes = await GetFileContents(media);
            if (bytes == null || (size == null && quality == null))
            {
                return bytes;
            }
            using (MemoryStream input = new MemoryStream(bytes))
            using (Image original = Image.FromStream(input))
            using (Image image = size > 0 && size < original.Width ? Images.ResizeImage(original, size.Value, 0) : (Image)original.Clone())
            using (MemoryStream output = new MemoryStream())
            {
                ImageFormat format = ImageCodecInfo.GetImageEncoders().Any(c => c.FormatID == original.RawFormat.Guid) ? original.RawFormat : ImageFormat.Png;
                if (quality != null && format.Guid == ImageFormat.Jpeg.Guid)
                {
                    ImageCodecInfo jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                    using (EncoderParameters parameters = new EncoderParameters(1))
                    {
                        parameters.Param[0] = new EncoderParameter(Encoder.Quality, (long)Math.Clamp(quality.Value, 0, 100));
                        image.Save(output, jpeg, parameters);
                    }
                }
                else
                {
                    image.Save(output, format);
                }
                return output.ToArray();
            }
        }
    }
}
