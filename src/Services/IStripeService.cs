/*
 * Declares Stripe payment operations: validating statement text, charging cards, managing a
 * customer's saved cards, listing and fetching charges, and refunding a charge.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Stripe;

namespace Garmerio.API.Services
{
    public interface IStripeService
    {
        bool IsStatementTextValid(string text);

        /// <summary>
        /// This overload charges by name and email with new card details; currency defaults to
        /// "USD", and the statement descriptor and metadata are optional.
        /// </summary>
        Task<Charge> ProcessPayment(string name, string email, CardCreateNestedOptions creditCardInfo,
			float fee, string description, string currency = "USD", string statementDescriptor = null,
            Dictionary<string, string> metaData = null);

        /// <summary>
        /// This overload charges an existing customer ID using new card details.
        /// </summary>
        Task<Charge> ProcessPayment(string customerID, CardCreateNestedOptions creditCardInfo,
			float fee, string description, string currency = "USD", string statementDescriptor = null,
            Dictionary<string, string> metaData = null);

        /// <summary>
        /// This overload charges an existing customer with a card already stored under a card ID.
        /// </summary>
        Task<Charge> ProcessPayment(string customerID, string cardID,
			float fee, string description, string currency = "USD", string statementDescriptor = null,
            Dictionary<string, string> metaData = null);

        Task<Card> StoreCard(string customerID, CardCreateNestedOptions creditCardInfo);

        Task<Card> UpdateCard(string customerID, string cardID, CardCreateNestedOptions creditCardInfo);

        Task<Card> GetCard(string customerID, string cardID);

        Task DeleteCard(string customerID, string cardID);

        Task<StripeList<Card>> GetSavedCards(string customerID);

        Task<StripeList<Charge>> GetCharges(string customerID);

        Task<Charge> GetCharge(string customerID, string chargeID);

        /// <summary>
        /// The amount is nullable and optional, so callers may omit it; reason and metadata are
        /// optional too.
        /// </summary>
        Task<Refund> RefundCharge(string chargeID,
			float? amount = null, string reason = null, Dictionary<string, string> metaData = null);
    }
}
