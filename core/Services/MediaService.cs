using System;
using System.Threading.Tasks;
using Garmerio.Core.Models;
using Halide;

namespace Garmerio.Core.Services
{
	public class MediaService : DataService<Media>, IMediaService
	{
		public MediaService(ICacheService cache) : base(cache, false) { }

		public static Task<string> GetApplicationRoot()
		{
			throw new NotImplementedException();
		}

		public static Task<string> GetExecutablePath()
		{
			throw new NotImplementedException();
		}

		public Task<byte[]> GetFileContents(Media media)
		{
			throw new NotImplementedException();
		}

		public bool IsImage(Media media)
		{
			throw new NotImplementedException();
		}

		public Task<byte[]> GetImageContents(Media media, int? size, int? quality)
		{
			throw new NotImplementedException();
		}

		public Task<string> GetDirectory(Guid mediaId)
		{
			throw new NotImplementedException();
		}
	}
}
