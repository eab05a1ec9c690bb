/*
 * Tests the course purchase route and the Stripe service against a Stripe test host that declines
 * charges unless the static Hosts.Billing.Paid flag is set. SaveCourse creates a course as admin,
 * published or not. Purchase posts a fixed billing and card form with a member's token. Tests that
 * need a charge to succeed set Paid only around the call and clear it in a finally block, so the
 * flag is false again for later tests even if the call throws.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Services;
using Microsoft.Extensions.DependencyInjection;
using Stripe;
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
            // A Guid keeps the name unique; the slug is the name with its one space turned into a
            // hyphen.
            string name = "Course " + Guid.NewGuid().ToString("N");
            JObject saved = await Api.Post("api/course", new Course { Name = name, Slug = name.Replace(' ', '-') }, await Api.Admin(),
                new Dictionary<string, string> { ["Publish"] = publish ? "true" : "false" }, true);
            // Fails with the whole response when no id comes back, so a null id never reaches the
            // purchase route.
            return (string)saved.SelectToken("result.id") ?? throw new Exception("course not saved: " + saved);
        }

        private static async Task<HttpResponseMessage> Purchase(string courseId, string token)
        {
            // The card expiry year is two years ahead of now, so it is never in the past.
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
            // The course id goes both in the path and in the id query parameter.
            return await Api.Client(token).PostAsync($"api/course/{courseId}/purchase?id={courseId}", form);
        }

        [Fact]
        public async Task PurchaseAnswersThePaymentErrorWhenTheChargeIsDeclined()
        {
            string course = await SaveCourse(true);
            (string _, string _, string token) = await Api.NewMember();

            HttpResponseMessage response = await Purchase(course, token);

            JObject body = await Api.Json(response);
            // A decline answers 402, both as the HTTP status and inside the envelope.
            Assert.Equal(402, (int)response.StatusCode);
            Assert.Equal(402, (int)body.SelectToken("status.code"));
        }

        [Fact]
        public async Task PaidPurchaseStoresTheCustomerAndTheCardOnTheMember()
        {
            string course = await SaveCourse(true);
            (string member, string _, string token) = await Api.NewMember();

            HttpResponseMessage response;
            Hosts.Billing.Paid = true;
            try
            {
                response = await Purchase(course, token);
            }
            finally
            {
                // Cleared in finally, so a thrown purchase cannot leave charges approved for later
                // tests.
                Hosts.Billing.Paid = false;
            }

            JObject body = await Api.Json(response);
            Assert.True(response.IsSuccessStatusCode, body.ToString());
            Assert.Equal(member, (string)body.SelectToken("result.id"));
            // The customer and card ids carry the cus_ and card_ prefixes Stripe uses.
            Assert.StartsWith("cus_", (string)body.SelectToken("result.merchantCustomerId"));
            JToken card = Assert.Single(body.SelectToken("result.creditCards"));
            Assert.StartsWith("card_", (string)card["merchantCardId"]);
            Assert.Equal("4242", (string)card["last4"]);
            Assert.Equal(12, (int)card["expirationMonth"]);
            Assert.Equal(course, (string)body.SelectToken("result.purchasedCourses[0].course.entity.id"));

            JObject stored = await Api.Get($"api/member/{member}?levels=1", await Api.Admin()); // the cards are read one level down
            // Read back through the admin route to show the customer, card and purchase were
            // stored, not only returned.
            Assert.Equal((string)body.SelectToken("result.merchantCustomerId"), (string)stored.SelectToken("result.merchantCustomerId"));
            Assert.Equal((string)card["merchantCardId"], (string)stored.SelectToken("result.creditCards[0].merchantCardId"));
            Assert.Equal(course, (string)stored.SelectToken("result.purchasedCourses[0].course.entity.id"));
        }

        [Fact]
        public async Task ChargesAndRefundsAreInWholeCentsAndListed()
        {
            IStripeService stripe = Api.Instance.Services.GetRequiredService<IStripeService>();
            CardCreateNestedOptions card = new CardCreateNestedOptions { Number = "4242424242424242", ExpMonth = 12, ExpYear = DateTime.UtcNow.Year + 2, Cvc = "123" };
            Charge charge;
            Hosts.Billing.Paid = true;
            try
            {
                // Amounts go in as float dollars. 1.05f is held as about 1.0499999, so the 105
                // asserted below needs rounding to cents, since truncation would give 104;
                // likewise 0.53f is about 0.5299999 and must give 53.
                charge = await stripe.ProcessPayment("Bea Buyer", "bea@example.com", card, 1.05f, "A fee");
            }
            finally
            {
                Hosts.Billing.Paid = false;
            }

            Assert.Equal(105, charge.Amount);
            Assert.Equal(53, (await stripe.RefundCharge(charge.Id, 0.53f)).Amount);
            // The charge is listed under the customer the payment created.
            Assert.Contains((await stripe.GetCharges(charge.CustomerId)).Data, c => c.Id == charge.Id);
        }

        [Fact]
        public async Task PurchaseOfAnUnpublishedCourseIsRefused()
        {
            string course = await SaveCourse(false);
            (string _, string _, string token) = await Api.NewMember();

            // Refused before any charge: the unpaid stand-in's decline would answer 402.
            HttpResponseMessage response = await Purchase(course, token);

            // The unpublished course is refused with 400, both as the HTTP status and in the
            // envelope.
            Assert.Equal(400, (int)response.StatusCode);
            Assert.Equal(400, (int)(await Api.Json(response)).SelectToken("status.code"));
        }
    }
}
