/*
 * Exercises the content and entity stores against the store prepared by TestStore.Init, covering
 * draft versus published reads, how deep relationships load, query criteria and joins, subtype
 * filters and in-place field updates. Each test builds its rows and then reads them back through a
 * different service from the one that wrote them, all built on one cache. Queries are confined to
 * the test's own rows by a fresh tag, stored as a Category, a Location or a CourseId. SaveCourse
 * supplies a three-level course tree that several tests read back at different depths.
 */
using Garmerio.API.Models.Content;
using Garmerio.API.Models.User;
using Garmerio.API.Models.User.Role;
using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Xunit;

namespace Garmerio.Tests.Core
{
    public class StoreTests
    {
        /// <summary>
        /// The single cache that the three services below share.
        /// </summary>
        private readonly ICacheService cache = new CacheService();
        private readonly ContentService content;
        private readonly PublishedContentService publishedContent;
        private readonly EntityService entities;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own 32-hex-digit tag.
        /// It is written into Category or Location so that criteria match only the rows this test
        /// saved.
        /// </summary>
        private readonly string tag = Guid.NewGuid().ToString("N");

        public StoreTests()
        {
            // Prepares the store before any service is constructed, and this happens once per
            // test.
            TestStore.Init();
            content = new ContentService(cache);
            publishedContent = new PublishedContentService(cache);
            entities = new EntityService(cache);
        }

        /// <summary>A course tagged by its Category: a first lesson with a unit and a nested lesson, a second with a question.</summary>
        private async Task<Course> SaveCourse()
        {
            Course course = new Course { Name = "Course", Category = tag };
            Lesson first = new Lesson { Name = "First" };
            first.Units.Add(new RichTextUnit { Name = "Unit" });
            first.Children.Add(new Lesson { Name = "Nested" });
            Lesson second = new Lesson { Name = "Second" };
            second.Questions.Add(new MultipleChoiceQuestion { Name = "Question" });
            course.Children.Add(first);
            course.Children.Add(second);
            // The tests later read this tree down to the nested lesson and the question, so the
            // whole tree has to reach the store through this save with 99 as its second argument.
            await content.Save(course, 99);
            return course;
        }

        [Fact]
        public async Task PublishedReadsSeeOnlyThePublishedVersion()
        {
            Course course = await SaveCourse();
            // Before any publish, the published service returns null for the id, even though the
            // draft is saved.
            Assert.Null(await publishedContent.GetById<Course>(course.Id.Value));

            // Publishing first and then saving a renamed draft checks that later draft saves don't
            // reach the published copy. The published read below keeps the name Course and both
            // children, while the draft read returns Draft.
            await content.Publish(course.Id.Value, true, null);
            course.Name = "Draft";
            await content.Save(course, 0);

            Course published = await publishedContent.GetById<Course>(course.Id.Value);
            Assert.Equal("Course", published.Name);
            Assert.Equal(2, published.Children.Count);
            Assert.Equal("Draft", (await content.GetById<Course>(course.Id.Value)).Name);
            QueryParameter tagged = new QueryParameter { Field = "Category", Value = tag };
            // The published list, filtered by this test's tag, holds exactly one course, so the
            // draft doesn't appear beside it.
            Assert.Single((await publishedContent.GetAll<Course>(new List<QueryParameter> { tagged })).Content);

            CourseProgress progress = new CourseProgress { CourseId = course.Id.Value };
            await entities.Save(progress);
            // The progress row is saved through the plain entity service with no publish step, and
            // the published entity service still returns it.
            Assert.NotNull(await new PublishedEntityService(cache).GetById<CourseProgress>(progress.Id.Value));

            // After Unpublish, the published read is null again, just as it was before the first
            // publish.
            await content.Unpublish(course.Id.Value, false, null);
            Assert.Null(await publishedContent.GetById<Course>(course.Id.Value));
        }

        [Fact]
        public async Task RelationshipsLoadToTheAskedLevelWithConcreteTypes()
        {
            Course course = await SaveCourse();

            // At level 0 the Children relationship is left empty.
            Course flat = await content.GetById<Course>(course.Id.Value, levels: 0);
            Assert.Empty(flat.Children);

            // At level 1 the children come back in the order they were added and as their concrete
            // Lesson type. SortOrder is the index in Children, so the second child has 1. The
            // first lesson's Units are filled, but its own Children are not.
            Course one = await content.GetById<Course>(course.Id.Value, levels: 1);
            Assert.Equal(new[] { "First", "Second" }, one.Children.Select(c => c.Name));
            Lesson first = Assert.IsType<Lesson>(one.Children[0]);
            Assert.Equal(1, one.Children[1].SortOrder);
            Assert.Equal("Unit", Assert.IsType<RichTextUnit>(first.Units.Single()).Name);
            Assert.Empty(first.Children);
            // Read directly at level 0, a lesson still carries its unit, so Units load even when
            // Children do not.
            Assert.Single((await content.GetById<Lesson>(first.Id.Value, levels: 0)).Units);

            // Reading through the entity service as DataEntity still returns a Course, which shows
            // that the stored row keeps its concrete type. Two levels reach both the nested lesson
            // and the second lesson's question.
            Course deep = (Course)await entities.GetById<DataEntity>(course.Id.Value, levels: 2);
            Assert.Equal("Nested", deep.Children[0].Children.Single().Name);
            Assert.IsType<MultipleChoiceQuestion>(((Lesson)deep.Children[1]).Questions.Single());

            // The type list limits which related types load. Even at 99 levels, the nested Lesson
            // comes back, but the question under the second lesson doesn't.
            Course lessonsOnly = await content.GetById<Course>(course.Id.Value, 99, new[] { typeof(Lesson) });
            Assert.Equal("Nested", lessonsOnly.Children[0].Children.Single().Name);
            Assert.Empty(((Lesson)lessonsOnly.Children[1]).Questions);

            // Asked for the course id with the relationship name Children, the store returns an
            // EntityList that holds the two lessons in their sort order.
            ListResult<DataEntity> children = await content.GetAll<DataEntity>(null, null, false, course.Id, null, "Children");
            Assert.IsType<EntityList<DataEntity>>(children.Content);
            Assert.Equal(new[] { "First", "Second" }, children.Content.Cast<Content>().Select(c => c.Name));

            Guid nested = deep.Children[0].Children.Single().Id.Value;
            // Ancestors run from the nearest parent up to the root and leave out the item itself.
            IEnumerable<string> ancestors = (await content.GetAncestors(nested)).Cast<Content>().Select(c => c.Name);
            Assert.Equal(new[] { "First", "Course" }, ancestors);
            // The lineage runs the other way, from the root down, and ends with the item itself.
            IEnumerable<string> lineage = (await content.GetContentLineage(nested)).Cast<Content>().Select(c => c.Name);
            Assert.Equal(new[] { "Course", "First", "Nested" }, lineage);
        }

        [Fact]
        public async Task CriteriaSelectTheRightRows()
        {
            // The members carry the tag in Location, the progress rows in CourseId.
            Guid course = Guid.NewGuid();
            QueryParameter tagged = new QueryParameter { Field = "CourseId", Value = course };
            QueryParameter taggedMember = new QueryParameter { Field = "Location", Value = tag };
            // Each username gets the tag appended so it differs from run to run. Location carries
            // the tag that taggedMember filters on.
            Member Person(string name) => new Member { Username = name + tag, FirstName = name, Location = tag };
            MemberRole red = new MemberRole { Name = "Red" };
            Member boss = Person("Boss");
            Member ann = Person("Ann");
            ann.Roles.Add(red);
            // Ann reports to Boss, and nobody else has a manager. The ReportsTo joins below rely
            // on this single link.
            ann.ReportsTo.Entity = boss;
            Member bob = Person("Bob");
            await entities.Save(boss);
            await entities.Save(ann);
            await entities.Save(bob);
            // Three progress rows are saved. Row a is Ann's and is completed, b is Bob's and
            // started a day ago, and c has no member and starts a day ahead. Every Progress
            // assertion below is read against this table.
            await entities.Save(new CourseProgress
            {
                CourseId = course,
                CertificateCode = "a",
                MemberId = ann.Id.Value,
                DateCompleted = DateTime.UtcNow
            });
            await entities.Save(new CourseProgress
            {
                CourseId = course,
                CertificateCode = "b",
                MemberId = bob.Id.Value,
                DateStarted = DateTime.UtcNow.AddDays(-1)
            });
            await entities.Save(new CourseProgress { CourseId = course, CertificateCode = "c", DateStarted = DateTime.UtcNow.AddDays(1) });

            // Both helpers prepend the test's tag criterion and return sorted certificate codes or
            // first names, so each assertion compares a fixed array.
            async Task<string[]> Progress(params QueryParameter[] criteria) =>
                (await entities.GetAll<CourseProgress>(criteria.Prepend(tagged).ToList())).Content
                    .Select(p => p.CertificateCode).OrderBy(c => c).ToArray();
            async Task<string[]> Members(params QueryParameter[] criteria) =>
                (await entities.GetAll<Member>(criteria.Prepend(taggedMember).ToList())).Content
                    .Select(m => m.FirstName).OrderBy(n => n).ToArray();

            // This is an OrGroup of "completed is true" or an AndGroup of a null entry and a
            // DateStarted at or after now. Row a matches the first branch and c matches the second
            // because its start lies ahead. Row b matches neither, and the null entry must not
            // break the group or narrow it.
            Assert.Equal(new[] { "a", "c" }, await Progress(new QueryParameter
            {
                OrGroup = new List<QueryParameter>
                {
                    new QueryParameter { Field = "completed", Operator = QueryOperator.Is, Value = true },
                    new QueryParameter
                    {
                        AndGroup = new List<QueryParameter>
                        {
                            null,
                            new QueryParameter { Field = "DateStarted", Operator = QueryOperator.GreaterThanOrEqual, Value = DateTime.UtcNow }
                        }
                    }
                }
            }));
            // At or before now selects only b, because a has no DateStarted and c's is a day
            // ahead.
            Assert.Equal(new[] { "b" }, await Progress(new QueryParameter
            {
                Field = "DateStarted",
                Operator = QueryOperator.LessThanOrEqualTo,
                Value = DateTime.UtcNow
            }));
            // EqOneOf with an empty array matches no row at all. If it were dropped as an absent
            // filter, all three rows would come back.
            Assert.Empty(await Progress(new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqOneOf, Value = new Guid[0] }));
            // NotExists matches a null DateStarted, and only a has one.
            Assert.Equal(new[] { "a" }, await Progress(new QueryParameter { Field = "DateStarted", Operator = QueryOperator.NotExists }));

            // A Guid[] column matched by LIKE.
            Guid unit = Guid.NewGuid();
            await entities.Save(new LessonProgress { CourseId = course, MemberId = ann.Id.Value, CompletedUnits = new[] { Guid.NewGuid(), unit } });
            await entities.Save(new LessonProgress { CourseId = course, MemberId = bob.Id.Value });
            // CompletedUnits holds several Guids in one column, so a LIKE pattern wrapped in
            // percent signs finds Ann's row by one of them. Bob's row has no units and is left
            // out.
            QueryParameter completedUnit = new QueryParameter { Field = "CompletedUnits", Operator = QueryOperator.Contains, Value = "%" + unit + "%" };
            ListResult<LessonProgress> lessons = await entities.GetAll<LessonProgress>(new List<QueryParameter> { tagged, completedUnit });
            Assert.Equal(ann.Id, lessons.Content.Single().MemberId);

            // Column join: progress whose member holds the Red role (relationship join one level further).
            QueryParameter redMember = new QueryParameter
            {
                RelatedObject = typeof(Member),
                RelatedOperator = RelatedOperator.Has,
                Field = "MemberId",
                RelatedField = "Id",
                RelatedParameters = new List<QueryParameter>
                {
                    new QueryParameter
                    {
                        // The inner join goes from the joined member to its Roles and keeps
                        // members that hold a role whose Id is in the list, which here means only
                        // Red.
                        RelatedObject = typeof(MemberRole),
                        RelatedOperator = RelatedOperator.ContainsAny,
                        RelatedField = "Roles",
                        RelatedParameters = new List<QueryParameter>
                        {
                            new QueryParameter { Field = "Id", Operator = QueryOperator.In, Value = new[] { red.Id.Value } }
                        }
                    }
                }
            };
            // Has keeps progress whose member passes the inner join, which is a through Ann.
            // Switching the same object to DoesNotHave returns the complement, including c, which
            // has no member.
            Assert.Equal(new[] { "a" }, await Progress(redMember));
            redMember.RelatedOperator = RelatedOperator.DoesNotHave;
            Assert.Equal(new[] { "b", "c" }, await Progress(redMember));

            // Relationship joins in both directions, and EqualToField against the outer row.
            Assert.Equal(new[] { "Ann" }, await Members(new QueryParameter
            {
                RelatedObject = typeof(MemberRole),
                RelatedOperator = RelatedOperator.AndRelated,
                RelatedField = "Roles"
            }));
            // Contains on ReportsTo, with the tag criterion applied to the related member, keeps
            // members whose manager is a tagged member. Only Ann points at Boss.
            Assert.Equal(new[] { "Ann" }, await Members(new QueryParameter
            {
                RelatedObject = typeof(Member),
                RelatedOperator = RelatedOperator.Contains,
                RelatedField = "ReportsTo",
                RelatedParameters = new List<QueryParameter> { taggedMember }
            }));
            // EqualToField compares each progress row's MemberId with the outer member's Id.
            // NoneOf therefore keeps members that no progress row points to, and that is only
            // Boss.
            Assert.Equal(new[] { "Boss" }, await Members(new QueryParameter
            {
                RelatedObject = typeof(CourseProgress),
                RelatedOperator = RelatedOperator.NoneOf,
                RelatedParameters = new List<QueryParameter>
                {
                    new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqualToField, Value = "Id" }
                }
            }));

            // A non-filtering join copies its SelectFields into AdditionalFields (null where nothing matched).
            ListResult<CourseProgress> withManager = await entities.GetAll<CourseProgress>(new List<QueryParameter>
            {
                tagged,
                new QueryParameter
                {
                    RelatedObject = typeof(Member),
                    RelatedOperator = RelatedOperator.NONE,
                    Field = "MemberId",
                    RelatedField = "Id",
                    RelatedParameters = new List<QueryParameter>
                    {
                        new QueryParameter
                        {
                            // RootQuery on ReportsTo reaches the joined member's manager, and that
                            // manager's FirstName is copied into AdditionalFields under
                            // ManagerFirstName.
                            RelatedObject = typeof(Member),
                            RelatedOperator = RelatedOperator.RootQuery,
                            RelatedField = "ReportsTo",
                            SelectFields = new Dictionary<string, string>
                            {
                                { "FirstName", "ManagerFirstName" }
                            }
                        }
                    }
                }
            });
            // The NONE join doesn't filter, so all three tagged rows remain.
            Assert.Equal(3, withManager.TotalResults);
            // Row a's member Ann reports to Boss, so the copied field reads Boss.
            Assert.Equal("Boss", withManager.Content.Single(p => p.CertificateCode == "a").AdditionalFields["ManagerFirstName"]);
            // Row b's member Bob has no manager, so the copied field reads null.
            Assert.Null(withManager.Content.Single(p => p.CertificateCode == "b").AdditionalFields["ManagerFirstName"]);
        }

        [Fact]
        public async Task TypeFiltersKeepOrDropSubtypes()
        {
            await content.Save(new Course { Name = "Plain", Category = tag });
            await content.Save(new ExternalCourse { Name = "Package", Category = tag });
            QueryParameter tagged = new QueryParameter { Field = "Category", Value = tag };

            // A criterion that sets only Type keeps rows of that subtype, which leaves the
            // package.
            QueryParameter external = new QueryParameter { Type = typeof(ExternalCourse) };
            ListResult<Course> packages = await content.GetAll<Course>(new List<QueryParameter> { tagged, external });
            Assert.Equal("Package", packages.Content.Single().Name);
            // NotContains on the same criterion drops the subtype instead, leaving the plain
            // Course.
            external.Operator = QueryOperator.NotContains;
            ListResult<Course> plain = await content.GetAll<Course>(new List<QueryParameter> { tagged, external });
            Assert.Equal("Plain", plain.Content.Single().Name);
        }

        [Fact]
        public async Task FieldUpdatesChangeTheCurrentRowInPlace()
        {
            Course course = new Course { Name = "Counted", Category = tag };
            await content.Save(course);
            await content.Publish(course, false, null);
            // Field names match regardless of case. Adding 2 and then -1 leaves Likes at 1, as the
            // read below expects.
            await content.AddToField(course.Id.Value, "likes", 2);
            await content.AddToField(course.Id.Value, "Likes", -1);
            await content.UpdateField(course.Id.Value, "Category", tag + "x");

            Course published = await publishedContent.GetById<Course>(course.Id.Value);
            Assert.Equal(1, published.Likes);
            Assert.Equal(tag + "x", published.Category);
            // The updates change the published row in place. Its Version is unchanged and only one
            // version exists.
            Assert.Equal(course.Version, published.Version);
            Assert.Single(await entities.GetAllVersions(course.Id.Value));
        }
    }
}
