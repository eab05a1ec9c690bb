/*
 * Declares the contract for a member buying a course with purchase details, returning a Member.
 */
using System.Threading.Tasks;
using Garmerio.API.Models;
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.Core.Models;

namespace Garmerio.API.Services
{
    public interface IPurchaseService
    {
        Task<Member> PurchaseCourse(Member member, Course course, Purchase purchaseInfo);
    }
}
