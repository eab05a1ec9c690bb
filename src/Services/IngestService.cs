/*
 * Creates or updates a member from one ingested record and saves it. An existing member is looked
 * up by external id and then by email. A role named after the department is fetched or created. A
 * username is generated only for a new member, and the manager link is resolved through a further
 * lookup. When the record is null or has no email, nothing is looked up or saved and null is
 * returned.
 */
using Garmerio.API.Models.Ingest;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Garmerio.API.Services
{
    public class IngestService : IIngestService
    {
        private readonly IUserService user;
        private readonly IRoleService role;

        public IngestService(IUserService user, IRoleService role)
        {
            this.user = user;
            this.role = role;
        }

        public async Task<Member> AddMember(IngestMember ingestMember, List<string> existingUsernames)
        {
            Member member = null;
            MemberRole memberRole = null;
            if (ingestMember != null && Strings.HasValue(ingestMember.EmailAddress))
            {
                ListResult<Member> users;
                // Matching by external id is tried first, and email is the fallback when no id is
                // given or nothing matched it.
                if (Strings.HasValue(ingestMember.ExternalId))
                {
                    users = await user.GetAll<Member>(new List<QueryParameter>() { new QueryParameter() { Field = nameof(Member.ExternalId), Operator = QueryOperator.Equal, Value = ingestMember.ExternalId } });
                    member = users.Content.FirstOrDefault();
                }
                if (member == null)
                {
                    users = await user.GetAll<Member>(new List<QueryParameter>() { new QueryParameter() { Field = nameof(Member.Email), Operator = QueryOperator.Equal, Value = ingestMember.EmailAddress } });
                    member = users.Content.FirstOrDefault();
                }

                if (Strings.HasValue(ingestMember.Department))
                {
                    ListResult<MemberRole> roles = await role.GetAll<MemberRole>(new List<QueryParameter>() { new QueryParameter() { Field = nameof(MemberRole.Name), Operator = QueryOperator.Equal, Value = ingestMember.Department } });
                    memberRole = roles.Content.FirstOrDefault();
                    // A missing department role is created and saved before the member, so it can
                    // be attached below.
                    if (memberRole == null)
                    {
                        memberRole = new MemberRole()
                        {
                            Name = ingestMember.Department
                        };

                        await role.Save(memberRole);
                    }
                }

                if (member == null)
                {
                    int increment = 1;
                    string username = null;
                    do
                    {
                        // The username is the first letter of the given name, then the surname,
                        // then the counter, all lowercased. "##" prints 1 as "1", so Jane Doe
                        // gives "jdoe1", or "jdoe2" if "jdoe1" is already in the list, compared
                        // case-insensitively.
                        username = ((ingestMember.GivenName?.Length > 0 ? ingestMember.GivenName.Substring(0, 1) : string.Empty) + ingestMember.Surname + increment.ToString("##")).ToLower();
                        increment++;
                    }
                    while (existingUsernames.Any(u => u.ToLower() == username));

                    member = new Member()
                    {
                        Username = username,
                        Password = Guid.NewGuid().ToString()
                    };
                }

                member.ExternalId = ingestMember.ExternalId;
                member.Email = ingestMember.EmailAddress;
                // External id and email are always overwritten, but a null name or title keeps the
                // stored value, while an empty string still replaces it.
                member.FirstName = ingestMember.GivenName ?? member.FirstName;
                member.LastName = ingestMember.Surname ?? member.LastName;
                member.JobTitle = ingestMember.Title ?? member.JobTitle;

                if (Strings.HasValue(ingestMember.City) || Strings.HasValue(ingestMember.State))
                {
                    // City and state are joined as "City, State". With only one present, that one
                    // alone is used, and with neither the old location is kept.
                    member.Location = (Strings.HasValue(ingestMember.City) ? ingestMember.City : string.Empty) + (Strings.HasValue(ingestMember.State) ? (Strings.HasValue(ingestMember.City) ? ", " : string.Empty) + ingestMember.State : string.Empty);
                }

                // The role is added only when no role with the same id is already on the member,
                // so ingesting the same record again does not duplicate it.
                if (memberRole != null && !member.Roles.Any(r => r.Id == memberRole.Id))
                {
                    member.Roles.Add(memberRole);
                }

                if (Strings.HasValue(ingestMember.ManagerId))
                {
                    ListResult<Member> managers = await user.GetAll<Member>(new List<QueryParameter>() { new QueryParameter() { Field = nameof(Member.ExternalId), Operator = QueryOperator.StartsWith, Value = ingestMember.ManagerId } });
                    Member manager = managers.Content.FirstOrDefault();
                    // The manager is the first member whose external id starts with ManagerId. A
                    // match equal to the member itself is skipped, and with no match the existing
                    // link is left as it is.
                    if (manager != null && manager.Id != member.Id)
                    {
                        member.ReportsTo.Entity = manager;
                    }
                }

                await user.Save(member);
            }

            return member;
        }
    }
}
