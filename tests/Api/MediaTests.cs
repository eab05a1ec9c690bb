/*
 * Integration tests for serving media files and for images in rich text. Media rows are saved
 * through api/data, and the file bytes are written into the folder the running API's IMediaService
 * reports for each id. The tests then fetch the files anonymously through api/media or the stored
 * image URLs. The images are made in memory with System.Drawing and decoded again, so widths and
 * formats can be checked against the API's image size settings.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Settings;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
    /// <summary>
    /// GET api/media/{id} and images embedded in rich text. A media item is a Media entity saved through api/data;
    /// its file is put where the running API's MediaService looks for it.
    /// </summary>
    public class MediaTests
    {
        /// <summary>
        /// Resolved from the running API's service provider, so the folder and settings used here
        /// are the ones the API itself reads.
        /// </summary>
        private static IMediaService Media => Api.Instance.Services.GetRequiredService<IMediaService>();

        /// <summary>A Media item saved through api/data with its file in its folder; its id.</summary>
        private static async Task<string> SaveMedia(string filename, string mimeType, byte[] contents)
        {
            // The media row is saved unpublished with the admin token. The file is added only
            // after the save, because its folder depends on the new id.
            JObject saved = await Api.Post("api/data", new Media { Name = filename, Filename = filename, MimeType = mimeType }, await Api.Admin(),
                unpublished: true);
            // If the save returns no id, the test fails and the exception message includes the
            // whole response.
            string id = (string)saved.SelectToken("result.id") ?? throw new Exception("media not saved: " + saved);
            // The folder is asked from the media service for this id. It is created before the
            // file is written because it may not exist yet.
            string directory = await Media.GetDirectory(Guid.Parse(id));
            Directory.CreateDirectory(directory);
            await File.WriteAllBytesAsync(Path.Combine(directory, filename), contents);
            return id;
        }

        /// <summary>
        /// Draws a steel-blue image with an orange ellipse inset by 5 pixels and encodes it, as PNG
        /// unless another format is given. Width and height must be larger than 10 for the ellipse
        /// to have a positive size.
        /// </summary>
        private static byte[] Picture(int width, int height, ImageFormat format = null)
        {
            using Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.SteelBlue);
                graphics.DrawEllipse(Pens.Orange, 5, 5, width - 10, height - 10);
            }
            using MemoryStream stream = new MemoryStream();
            bitmap.Save(stream, format ?? ImageFormat.Png);
            return stream.ToArray();
        }

        private static Image Decode(byte[] bytes)
        {
            // The stream is left open because GDI+ needs the source stream for as long as the
            // Image exists.
            return Image.FromStream(new MemoryStream(bytes));
        }

        [Fact]
        public async Task MediaServesAnImageResizedToTheAskedSizeAndQuality()
        {
            MediaImageSettings settings = await Media.GetSetting<MediaImageSettings>();
            // The width is 100 pixels more than the medium size, so every named size smaller than
            // it has to shrink the image.
            string id = await SaveMedia("photo.png", "image/png", Picture(settings.SizeMedium + 100, 50));
            HttpClient client = Api.Client();

            HttpResponseMessage small = await client.GetAsync($"api/media/{id}?size=small");
            Assert.Equal(200, (int)small.StatusCode);
            Assert.Equal("image/png", small.Content.Headers.ContentType.MediaType);
            using (Image image = Decode(await small.Content.ReadAsByteArrayAsync()))
            {
                // Small scales the width down to the small size, and the PNG stays a PNG.
                Assert.Equal(settings.SizeSmall, image.Width);
                Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
            }

            using (Image image = Decode(await client.GetByteArrayAsync($"api/media/{id}?size=original&quality=low")))
            {
                // Original keeps the full width. Low quality leaves the PNG format unchanged.
                Assert.Equal(settings.SizeMedium + 100, image.Width);
                Assert.Equal(ImageFormat.Png.Guid, image.RawFormat.Guid);
            }

            // The quality applies to a JPEG, which stays a JPEG.
            string jpeg = await SaveMedia("photo.jpg", "image/jpeg", Picture(400, 300, ImageFormat.Jpeg));
            // The same JPEG is fetched at low and at max quality. The low version must decode as
            // JPEG and be fewer bytes.
            byte[] low = await client.GetByteArrayAsync($"api/media/{jpeg}?quality=low");
            byte[] max = await client.GetByteArrayAsync($"api/media/{jpeg}?quality=max");
            using (Image image = Decode(low))
            {
                Assert.Equal(ImageFormat.Jpeg.Guid, image.RawFormat.Guid);
            }

            Assert.True(low.Length < max.Length, $"{low.Length} < {max.Length}");
        }

        [Fact]
        public async Task MediaSendsAFileThatIsNoImageAsADownloadUnlessOpened()
        {
            // The Guid makes the contents unique, so the byte check can only pass on this file.
            byte[] contents = System.Text.Encoding.UTF8.GetBytes("notes " + Guid.NewGuid());
            string id = await SaveMedia("notes.txt", "text/plain", contents);
            HttpClient client = Api.Client();

            // With open=false, the file is sent as an attachment under its saved filename and its
            // bytes are unchanged.
            HttpResponseMessage download = await client.GetAsync($"api/media/{id}?open=false");
            Assert.Equal("text/plain", download.Content.Headers.ContentType.MediaType);
            Assert.Equal("attachment", download.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("notes.txt", download.Content.Headers.ContentDisposition.FileName);
            Assert.Equal(contents, await download.Content.ReadAsByteArrayAsync());

            HttpResponseMessage opened = await client.GetAsync($"api/media/{id}?open=true");
            // With open=true, there is no Content-Disposition header, so the file is shown inline.
            Assert.Null(opened.Content.Headers.ContentDisposition);
            Assert.Equal(contents, await opened.Content.ReadAsByteArrayAsync());
        }

        [Fact]
        public async Task MediaIsNotFoundForAnUnknownId()
        {
            // A random Guid matches no media row, so the response is 404.
            HttpResponseMessage response = await Api.Client().GetAsync($"api/media/{Guid.NewGuid()}");

            Assert.Equal(404, (int)response.StatusCode);
        }

        [Fact]
        public async Task ImagesInRichTextAreSavedToTheMediaFolderAndServed()
        {
            MediaImageSettings settings = await Media.GetSetting<MediaImageSettings>();
            // The first image is 200 pixels wider than the large size and the second is only 30
            // pixels wide. Both are embedded as base64 data URIs.
            string markup = $"<p><img src=\"data:image/png;base64,{Convert.ToBase64String(Picture(settings.SizeLarge + 200, 40))}\"></p>"
                          + $"<p><img src=\"data:image/png;base64,{Convert.ToBase64String(Picture(30, 20))}\"></p>";
            Lesson lesson = new Lesson { Name = "Lesson " + Guid.NewGuid().ToString("N") };
            lesson.Units.Add(new RichTextUnit { Name = "Pictures", Markup = markup });
            // The second unit has no markup, so the save must handle a unit without any.
            lesson.Units.Add(new RichTextUnit { Name = "Empty" });

            JObject saved = await Api.Post("api/lesson", lesson, await Api.Admin(), unpublished: true);

            string stored = (string)saved.SelectToken("result.units[0].markup") ?? throw new Exception("lesson not saved: " + saved);
            string[] urls = System.Text.RegularExpressions.Regex.Matches(stored, "src=\"([^\"]+)\"").Select(m => m.Groups[1].Value).ToArray();
            Assert.Equal(2, urls.Length);
            // Each data URI is replaced by a /media/ URL made of 32 hex digits and the image's
            // index, 0 or 1.
            Assert.All(urls, url => Assert.Matches("^/media/[0-9a-f]{32}-[01]\\.png$", url));
            HttpClient client = Api.Client();
            using (Image wide = Decode(await client.GetByteArrayAsync(urls[0])))
            {
                // The wide image is scaled down to the large size.
                Assert.Equal(settings.SizeLarge, wide.Width);
            }

            using (Image narrow = Decode(await client.GetByteArrayAsync(urls[1])))
            {
                // The narrow image keeps its 30-pixel width and is not enlarged.
                Assert.Equal(30, narrow.Width);
            }

            // A later save that adds an image keeps the earlier ones.
            RichTextUnit unit = new RichTextUnit { Id = Guid.Parse((string)saved.SelectToken("result.units[0].id")), Name = "Pictures" };
            unit.Markup = stored + $"<p><img src=\"data:image/png;base64,{Convert.ToBase64String(Picture(50, 20))}\"></p>";
            JObject again = await Api.Post("api/data", unit, await Api.Admin(), unpublished: true);
            // The third image in the markup gets index 2. The earlier URL below still serves the
            // 30-pixel image, so the older files survive the later save.
            Assert.EndsWith("-2.png", System.Text.RegularExpressions.Regex.Matches((string)again.SelectToken("result.markup"), "src=\"([^\"]+)\"")[2].Groups[1].Value);
            using (Image still = Decode(await client.GetByteArrayAsync(urls[1])))
            {
                Assert.Equal(30, still.Width);
            }
        }
    }
}
