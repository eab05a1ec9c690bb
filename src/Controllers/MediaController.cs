/*
 * Serves a stored media file by id. The media record is cached permanently under a key built from
 * the id, size and quality, and then its file bytes are loaded. Images other than image/svg are
 * resized and recompressed using the named size and quality presets from the media image settings.
 * Other files are returned unchanged, either inline or as a download.
 */
using System;
using System.Threading.Tasks;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.Settings;
using Garmerio.API.Services;
using Garmerio.Core.Models;
using Garmerio.Core.Models.Exceptions;
using Garmerio.Shared.Services;
using Halide;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Garmerio.API.Controllers
{
    [Route("api/[controller]")]
    [ApiController]  
    public class MediaController : RootController
    {
        public MediaController(IControllerServiceCollection services) : base(services)
        {
        }

        [HttpGet("{id}")]
        public async Task<IActionResult> Get(Guid id, string size = null, string quality = null, bool open = false)
        {
            var mediaSettings = await services.MediaService.GetSetting<MediaImageSettings>();

            // Example: an id with size=small and no quality gives "wtcache.media.<id>.small", so
            // each size and quality pair gets its own key even though the stored record is the
            // same.
            string cacheKey = "wtcache.media." + id.ToString() + (size.HasValue() ? "." + size : "") + (quality.HasValue() ? "." + quality : "");

            Media item;
            if (services.CacheService.Exists(cacheKey))
            {
                item = services.CacheService.Value<Media>(cacheKey);
            }
            else
            {
                item = await services.MediaService.GetById<Media>(id);
                services.CacheService.AddPermanent(cacheKey, item);
            }

            var contents = await services.MediaService.GetFileContents(item);

            // A missing record and missing file bytes both end in 404.
            if (item == null || contents == null)
            {
                return new NotFoundResult();
            }

            if (services.MediaService.IsImage(item) && item.MimeType != "image/svg")
            {
                int? sizePixels = null;
                int? qualityLevel = null;
                // An absent or unrecognised size leaves sizePixels null, while "original" passes 0
                // instead of a preset.
                switch (size?.ToLower())
                {
                    case "small": sizePixels = mediaSettings.SizeSmall; break;
                    case "medium": sizePixels = mediaSettings.SizeMedium; break;
                    case "large": sizePixels = mediaSettings.SizeLarge; break;
                    case "original": sizePixels = 0; break;
                }
                // An unrecognised quality word also leaves qualityLevel null.
                if (quality.HasValue())
                {
                    switch (quality.ToLower())
                    {
                        case "low": qualityLevel = mediaSettings.QualityLow; break;
                        case "medium": qualityLevel = mediaSettings.QualityMedium; break;
                        case "high": qualityLevel = mediaSettings.QualityHigh; break;
                        case "max": qualityLevel = mediaSettings.QualityMax; break;
                    }
                }
                // The raw bytes loaded above are replaced by the processed image before it is
                // sent.
                contents = await services.MediaService.GetImageContents(item, sizePixels, qualityLevel);
                return File(contents, item.MimeType);
            }
            else
            {
                // With open=true the file is sent without a download name, so the browser may show
                // it inline. Otherwise the filename marks the response as an attachment.
                if (open)
                {
                    return File(contents, !string.IsNullOrEmpty(item.MimeType) ? item.MimeType : "application/octet-stream");
                }
                else
                {
                    return File(contents, !string.IsNullOrEmpty(item.MimeType) ? item.MimeType : "application/octet-stream", item.Filename);
                }
            }
        }
    }
}
