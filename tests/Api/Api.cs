using System.Net.Http.Headers;
using Garmerio.Core.Models;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;

namespace Garmerio.Tests.Api
{
	/// <summary>
	/// The API in-process, started through Program.cs on the run's test store, with the first back-office user.
	/// </summary>
	public class Api : WebApplicationFactory<Program>
	{
		public static readonly Api Instance = new Api();

		public const string AdminName = "admin";
		public const string AdminPassword = "Admin-Pass-1";

		private static string adminToken;

		protected override void ConfigureWebHost(IWebHostBuilder builder)
		{
			TestStore.Init();
			builder.UseSetting("Core:ConnectionString", "Data Source=" + TestStore.Path);
			builder.UseSetting("API:StripeApiBase", StandIns.Url);
		}

		/// <summary>A client, signed in with the token when one is given.</summary>
		public static HttpClient Client(string token = null)
		{
			HttpClient client = Instance.CreateClient();
			if (token != null)
				client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
			return client;
		}

		/// <summary>The response's JSON.</summary>
		public static async Task<JObject> Json(HttpResponseMessage response)
		{
			return JObject.Parse(await response.Content.ReadAsStringAsync());
		}

		public static async Task<JObject> Get(string url, string token = null)
		{
			return await Json(await Client(token).GetAsync(url));
		}

		/// <summary>Posts an entity as the multipart form a client sends: its package in the file field "Data".</summary>
		public static async Task<JObject> Post(string url, object entity, string token = null, Dictionary<string, string> fields = null)
		{
			MultipartFormDataContent form = new MultipartFormDataContent();
			form.Add(new ByteArrayContent(Objects.Package(entity)), "Data", "data.json");
			foreach (KeyValuePair<string, string> field in fields ?? new Dictionary<string, string>())
				form.Add(new StringContent(field.Value), field.Key);
			return await Json(await Client(token).PostAsync(url, form));
		}

		/// <summary>Signs in and returns the access token, or null.</summary>
		public static async Task<string> SignIn(string username, string password)
		{
			JObject result = await Get($"api/authenticate?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}");
			return (string)result.SelectToken("$..accessToken.token");
		}

		/// <summary>The first back-office user's token, making the user when there is none.</summary>
		public static async Task<string> Admin()
		{
			if (adminToken == null)
			{
				await Post("api/user/superuser", new Garmerio.API.Models.User.User { Username = AdminName, Email = "admin@localhost", Password = AdminPassword, FirstName = "Ada", LastName = "Admin", SuperAdmin = true });
				adminToken = await SignIn(AdminName, AdminPassword);
			}
			return adminToken;
		}
	}
}
