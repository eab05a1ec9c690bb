/*
 * Wraps the Stripe API for charging cards, keeping saved cards per customer, listing and fetching
 * charges, and refunds. Every call goes through one StripeClient built on first use. The three
 * ProcessPayment overloads chain: an email finds or creates the customer, card details find a
 * matching saved card or add a new one, and the last overload creates the charge from the customer
 * and card ids. Amounts arrive as float values in whole currency units and are sent multiplied by
 * 100.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Garmerio.Core.Models.CMS;
using Garmerio.Core.Models.Exceptions;
using Halide;
using NUglify.Html;
using Stripe;

namespace Garmerio.API.Services
{
	public class StripeService : IStripeService
	{
		/// <summary>
		/// Longest statement text that IsStatementTextValid accepts.
		/// </summary>
		int MAX_STATEMENT_LENGTH = 22;

		StripeClient client;
		public static string ApiBase; // API:StripeApiBase, set in SettingsService.Configure; null is Stripe's own host
		StripeClient Client
		{
			get
			{
				if(client == null)
				{
					// Built once, on first use, from the static API key and ApiBase as they stand
					// at that moment; later changes to either are not picked up by this instance.
					client = new StripeClient(StripeConfiguration.ApiKey, apiBase: ApiBase);
				}

				return client;
			}
		}

		public bool IsStatementTextValid(string text)
		{
			if(string.IsNullOrEmpty(text))
			{
				// Empty or null text passes; ProcessPayment sends a null descriptor by default.
				return true;
			}

			if(text.Length > MAX_STATEMENT_LENGTH)
			{
				return false;
			}

			foreach(char c in text.ToCharArray())
			{
				// A single character that CharHelper.IsAlphaNumeric rejects fails the whole text.
				if(!CharHelper.IsAlphaNumeric(c))
				{
					return false;
				}
			}

			return true;
		}

		public async Task<Charge> ProcessPayment(string name, string email, CardCreateNestedOptions creditCardInfo, float fee, string description, string currency = "USD", string statementDescriptor = null, Dictionary<string, string> metaData = null)
		{
			CustomerService customerService = new CustomerService(Client);
			Customer customer;
			
			// Customers are matched by email. When several share it, the first one listed is
			// charged, and a new customer gets the name as its description.
			IEnumerable<Customer> customers = await customerService.ListAsync(new CustomerListOptions { Email = email });

			if (customers.Count() > 0)
			{
				customer = customers.First();
			}
			else
			{
				var options = new CustomerCreateOptions
				{
					Description = name,
					Email = email,
				};
				customer = customerService.Create(options);
			}

			return await ProcessPayment(customer.Id, creditCardInfo, fee, description, currency, statementDescriptor, metaData);
        }

		public async Task<Charge> ProcessPayment(string customerID, CardCreateNestedOptions creditCardInfo, float fee, string description, string currency = "USD", string statementDescriptor = null, Dictionary<string, string> metaData = null)
		{
			Card card = null;
			
			CardService cardService = new CardService(Client);

			// A saved card counts as the same card when its last four digits and its expiry month
			// and year match. For example, a number ending 4242 with expiry 12/2030 reuses a saved
			// 4242 card expiring 12/2030. Number must be at least four characters long, or
			// Substring throws.
			IEnumerable<Card> cards = (await cardService.ListAsync(customerID)).Where(c => c.Last4 == creditCardInfo.Number.Substring(creditCardInfo.Number.Length - 4, 4)
																						&& c.ExpMonth == creditCardInfo.ExpMonth 
																						&& c.ExpYear == creditCardInfo.ExpYear);

			if (cards.Count() > 0)
			{
				card = cards.First();
			}

			if(card == null)
			{
				// With no match, the card is attached to the customer before charging.
				var options = new CardCreateOptions { Source = creditCardInfo };
				card = await cardService.CreateAsync(customerID, options);
			}

			return await ProcessPayment(customerID, card.Id, fee, description, currency, statementDescriptor, metaData);
		}

		public async Task<Charge> ProcessPayment(string customerID, string cardID, float fee, string description, string currency = "USD", string statementDescriptor = null, Dictionary<string, string> metaData = null)
		{
			// A fee of 19.99 is sent as Amount 1999. The product is rounded before the cast so
			// that float error such as 1998.9999 does not truncate to 1998.
			var options = new ChargeCreateOptions
			{
				Amount = (int)Math.Round(fee * 100), //Total charge in lowest denomination (cents)
				Currency = currency,
				Description = description,
				Customer = customerID,
				Source = cardID,
				StatementDescriptor = statementDescriptor,
				Metadata = metaData
			};

			ChargeService chargeService = new ChargeService(Client);
			return await chargeService.CreateAsync(options);
		}

		public async Task<Card> StoreCard(string customerID, CardCreateNestedOptions creditCardInfo)
		{
			CardService cardService = new CardService(Client);
			// Same matching rule as ProcessPayment: an existing card with the same last four
			// digits and expiry is returned instead of adding another one.
			IEnumerable<Card> cards = (await cardService.ListAsync(customerID)).Where(c => c.Last4 == creditCardInfo.Number.Substring(creditCardInfo.Number.Length - 4, 4)
																						&& c.ExpMonth == creditCardInfo.ExpMonth
																						&& c.ExpYear == creditCardInfo.ExpYear);

			if (cards.Count() > 0)
			{
				return cards.First();
			}

			var options = new CardCreateOptions { Source = creditCardInfo };
			return await cardService.CreateAsync(customerID, options);
		}

		public async Task<Card> UpdateCard(string customerID, string cardID, CardCreateNestedOptions creditCardInfo)
		{
			CardService cardService = new CardService(Client);

			// Only the name, expiry and billing address are sent; the card number in
			// creditCardInfo is not used for an update.
			var options = new CardUpdateOptions
			{
				Name = creditCardInfo.Name,
				ExpMonth = creditCardInfo.ExpMonth,
				ExpYear = creditCardInfo.ExpYear,
				AddressLine1 = creditCardInfo.AddressLine1,
				AddressLine2 = creditCardInfo.AddressLine2,
				AddressCity = creditCardInfo.AddressCity,
				AddressState = creditCardInfo.AddressState,
				AddressZip = creditCardInfo.AddressZip,
				AddressCountry = creditCardInfo.AddressCountry
			};

			return await cardService.UpdateAsync(customerID, cardID, options);
		}

		public async Task<Card> GetCard(string customerID, string cardID)
		{
			// Missing ids return null without calling Stripe.
			if(string.IsNullOrEmpty(customerID) || string.IsNullOrEmpty(cardID))
			{
				return null;
			}

			CardService cardService = new CardService(Client);

			return await cardService.GetAsync(customerID, cardID);
		}

		public async Task DeleteCard(string customerID, string cardID)
		{

			CardService cardService = new CardService(Client);

			await cardService.DeleteAsync(customerID, cardID);
		}

		public async Task<StripeList<Card>> GetSavedCards(string customerID)
		{
			if(string.IsNullOrEmpty(customerID))
			{
				// With no customer, an empty list is returned rather than null, so callers can
				// iterate the result.
				return new StripeList<Card> { Data = new List<Card>() };
			}

			CardService cardService = new CardService(Client);

			return await cardService.ListAsync(customerID);
		}

		/// <summary>
		/// Asks for up to 100 charges, the most that one page holds.
		/// </summary>
		public async Task<StripeList<Charge>> GetCharges(string customerID)
		{
			if (string.IsNullOrEmpty(customerID))
			{
				return new StripeList<Charge> { Data = new List<Charge>() };
			}

			ChargeService chargeService = new ChargeService(Client);
			// Only this first page is returned; a customer with more than 100 charges does not get
			// the rest from this call.
			var options = new ChargeListOptions
			{
				Customer = customerID,
				Limit = 100
			};

			return await chargeService.ListAsync(options);
		}

		public async Task<Charge> GetCharge(string customerID, string chargeID)
		{
			if (string.IsNullOrEmpty(customerID) || string.IsNullOrEmpty(chargeID))
			{
				return null;
			}

			ChargeService chargeService = new ChargeService(Client);

			// customerID is only checked for being empty; the charge is fetched by chargeID alone.
			return await chargeService.GetAsync(chargeID);
		}

		public async Task<Refund> RefundCharge(string chargeID, float? amount = null, string reason = null, Dictionary<string, string> metaData = null)
		{
			if(string.IsNullOrEmpty(chargeID))
			{
				return null;
			}

			RefundService refundService = new RefundService(Client);

			// A null amount leaves Amount unset, which Stripe treats as a full refund. Otherwise
			// the amount is sent in cents, so 5.5 becomes 550.
			var options = new RefundCreateOptions
			{
				Charge = chargeID,
				Amount = amount == null ? null : (long?)Math.Round(amount.Value * 100),
				Reason = reason,
				Metadata = metaData
			};

			return await refundService.CreateAsync(options);
		}
	}
}
