/*
 * Charges a member once for a course through the Stripe wrapper, then records the purchase on the
 * member and saves it. One of three payment calls is chosen. A stored customer and stored card are
 * used when both ids are present. A new card on an existing customer is used when only the
 * customer id exists. Otherwise a new card is charged with the member's name and email. The charge
 * result supplies the customer id and card details saved back onto the member.
 */
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.Response.Exceptions;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Stripe;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    public class PurchaseService : IPurchaseService
    {
        private readonly IStripeService stripe;
        private readonly IUserService user;

        public PurchaseService(IStripeService stripe, IUserService user)
        {
            this.stripe = stripe;
            this.user = user;
        }

        public async Task<Member> PurchaseCourse(Member member, Course course, Models.Purchase purchaseInfo)
        {
            // The purchase only goes ahead when course.Purchase is null; otherwise the method ends
            // with AlreadyExistsException below and nothing is charged.
            if (course.Purchase == null)
            {
                Charge charge;
                try
                {
                    if (!string.IsNullOrEmpty(member.MerchantCustomerId) && !string.IsNullOrEmpty(purchaseInfo.MerchantCardId))
                    {
                        // All three payment calls pass the same amount, 100, and a description
                        // built from the course name.
                        charge = await stripe.ProcessPayment(member.MerchantCustomerId, purchaseInfo.MerchantCardId, 100, "Purchased Course: " + course.Name);
                    }
                    else
                    {
                        // This path runs when either the customer id or the card id is empty. It
                        // builds the card from the raw billing and card fields supplied with the
                        // purchase.
                        var card = new CardCreateNestedOptions
                        {
                            Name = purchaseInfo.BillingName,
                            AddressLine1 = purchaseInfo.BillingAddress1,
                            AddressLine2 = purchaseInfo.BillingAddress2,
                            AddressCity = purchaseInfo.BillingCity,
                            AddressState = purchaseInfo.BillingState,
                            AddressZip = purchaseInfo.BillingZip,
                            AddressCountry = purchaseInfo.BillingCountry,
                            Number = purchaseInfo.CardNumber,
                            ExpMonth = purchaseInfo.CardExpMonth,
                            ExpYear = purchaseInfo.CardExpYear,
                            Cvc = purchaseInfo.CardCVC
                        };

                        if (!string.IsNullOrEmpty(member.MerchantCustomerId)) // Customer Information has been loaded presumably
                        {
                            charge = await stripe.ProcessPayment(member.MerchantCustomerId, card, 100, "Purchased Course: " + course.Name);
                        }
                        else
                        {
                            charge = await stripe.ProcessPayment(member.FullName, member.Email, card, 100, "Purchased Course: " + course.Name);
                        }
                    }
                }
                catch (StripeException)
                {
                    throw new PaymentException();
                }

                PurchasedCourse p = new PurchasedCourse
                {
                    MerchantChargeId = charge.Id
                };
                // The course is set on the nested Course property after construction rather than
                // in the initializer.
                p.Course.Entity = course;

                member.PurchasedCourses.Add(p);
                // The charge's customer id replaces the member's. Once saved, later purchases take
                // one of the existing-customer paths.
                member.MerchantCustomerId = charge.CustomerId;
                // A card is added only for card payments whose Source.Id is not already among the
                // member's cards. Paying twice with the same stored card therefore leaves one
                // entry.
                if (charge.PaymentMethodDetails.Type == "card" && !member.CreditCards.Any(c => c.MerchantCardId == charge.Source.Id))
                {
                    member.CreditCards.Add(new Models.CreditCard
                    {
                        MerchantCardId = charge.Source.Id,
                        Last4 = charge.PaymentMethodDetails.Card.Last4,
                        CardType = charge.PaymentMethodDetails.Card.Brand,
                        ExpirationMonth = (int)charge.PaymentMethodDetails.Card.ExpMonth,
                        ExpirationYear = (int)charge.PaymentMethodDetails.Card.ExpYear
                    });
                }
                // The member is saved only after the charge succeeded, and the same updated
                // instance is returned.
                await user.Save(member);

                return member;
            }
            throw new AlreadyExistsException();
        }
    }
}
