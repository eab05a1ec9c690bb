using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Garmerio.Tests.Api
{
	/// <summary>
	/// POST api/course/{id}/purchase?id= as a member, against the Stripe stand-in, which declines every
	/// charge unless the test itself sets Hosts.Billing.Paid.
	/// </summary>
	public class PurchaseTests
	{
		/// <summary>A saved course, published when asked; its id.</summary>
		private static async Task<string> SaveCourse(bool publish)
		{
			string name = "Course " + Guid.NewGuid().ToString("N");
			MultipartFormDataContent form = new MultipartFormDataContent();
			form.Add(new ByteArrayContent(Garmerio.Core.Models.Objects.Package(new Course { Name = name, Slug = name.Replace(' ', '-') })), "Data", "data.json");
			form.Add(new StringContent(publish ? "true" : "false"), "Publish");
			HttpClient admin = Api.Client(await Api.Admin());
			admin.DefaultRequestHeaders.Add("unpublished", "true"); // the back office reads back what it saved
			JObject saved = await Api.Json(await admin.PostAsync("api/course", form));
			return (string)saved.SelectToken("result.id") ?? throw new Exception("course not saved: " + saved);
		}

		/// <summary>A new member's id, e-mail and token.</summary>
		private static async Task<(string id, string email, string token)> SignedInMember()
		{
			string name = "buyer" + Guid.NewGuid().ToString("N")[..10];
			JObject saved = await Api.Post("api/member", new Member { Username = name, Email = name + "@example.com", Password = "Buyer-Pass-1", FirstName = "Bea", LastName = "Buyer" }, await Api.Admin());
			string id = (string)saved.SelectToken("result.id") ?? throw new Exception("member not saved: " + saved);
			return (id, name + "@example.com", await Api.SignIn(name, "Buyer-Pass-1"));
		}

		private static async Task<HttpResponseMessage> Purchase(string courseId, string token)
		{
			FormUrlEncodedContent form = new FormUrlEncodedContent(new Dictionary<string, string>
			{
				["BillingName"] = "Bea Buyer",
				["BillingAddress1"] = "1 High Street",
				["BillingCity"] = "Leeds",
				["BillingZip"] = "LS1 1AA",
				["BillingCountry"] = "GB",
				["CardNumber"] = "4242424242424242",
				["CardExpMonth"] = "12",
				["CardExpYear"] = (DateTime.UtcNow.Year + 2).ToString(),
				["CardCVC"] = "123"
			});
			return await Api.Client(token).PostAsync($"api/course/{courseId}/purchase?id={courseId}", form);
		}

		[Fact]
		public async Task PurchaseAnswersThePaymentErrorWhenTheChargeIsDeclined()
		{
			string course = await SaveCourse(true);
			(string _, string email, string token) = await SignedInMember();

			HttpResponseMessage response = await Purchase(course, token);

			JObject body = await Api.Json(response);
			Assert.Equal(402, (int)response.StatusCode);
			Assert.Equal(402, (int)body.SelectToken("status.code"));
			// The decline came from the stand-in, which was asked for the member's customer and card.
			using HttpClient stripe = new HttpClient();
			stripe.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "sk_test_local");
			JObject customers = JObject.Parse(await stripe.GetStringAsync(StandIns.Url + "/v1/customers?email=" + Uri.EscapeDataString(email)));
			string customer = (string)Assert.Single(customers["data"])["id"];
			JObject cards = JObject.Parse(await stripe.GetStringAsync(StandIns.Url + $"/v1/customers/{customer}/sources?object=card"));
			Assert.Equal("4242", (string)Assert.Single(cards["data"])["last4"]);
		}

		[Fact]
		public async Task PaidPurchaseStoresTheCustomerAndTheCardOnTheMember()
		{
			string course = await SaveCourse(true);
			(string member, string _, string token) = await SignedInMember();

			HttpResponseMessage response;
			Hosts.Billing.Paid = true;
			try
			{
				response = await Purchase(course, token);
			}
			finally
			{
				Hosts.Billing.Paid = false;
			}

			JObject body = await Api.Json(response);
			Assert.True(response.IsSuccessStatusCode, body.ToString());
			Assert.Equal(member, (string)body.SelectToken("result.id"));
			Assert.StartsWith("cus_", (string)body.SelectToken("result.merchantCustomerId"));
			JToken card = Assert.Single(body.SelectToken("result.creditCards"));
			Assert.StartsWith("card_", (string)card["merchantCardId"]);
			Assert.Equal("4242", (string)card["last4"]);
			Assert.Equal(12, (int)card["expirationMonth"]);
			Assert.Equal(course, (string)body.SelectToken("result.purchasedCourses[0].course.entity.id"));

			JObject stored = await Api.Get($"api/member/{member}?levels=1", await Api.Admin()); // the cards are read one level down
			Assert.Equal((string)body.SelectToken("result.merchantCustomerId"), (string)stored.SelectToken("result.merchantCustomerId"));
			Assert.Equal((string)card["merchantCardId"], (string)stored.SelectToken("result.creditCards[0].merchantCardId"));
			Assert.Equal(course, (string)stored.SelectToken("result.purchasedCourses[0].course.entity.id"));
		}

		[Fact]
		public async Task PurchaseOfAnUnpublishedCourseIsRefused()
		{
			string course = await SaveCourse(false);
			(string _, string _, string token) = await SignedInMember();

			HttpResponseMessage response;
			Hosts.Billing.Paid = true;
			try
			{
				response = await Purchase(course, token);
			}
			finally
			{
				Hosts.Billing.Paid = false;
			}

			Assert.Equal(400, (int)response.StatusCode);
			Assert.Equal(400, (int)(await Api.Json(response)).SelectToken("status.code"));
		}
	}
}
