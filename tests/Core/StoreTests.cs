using Garmerio.Core.Models;
using Garmerio.Core.Services;
using Halide;
using Xunit;

namespace Garmerio.Tests.Core
{
    public class SampleCourse : Content
    {
        public string Category { get; set; }
        public int Likes { get; set; }
        public EntityList<SampleLesson> Children { get; set; } = new EntityList<SampleLesson>();
    }

    public class SampleLesson : Content
    {
        public PropertyList<SampleUnit> Units { get; set; } = new PropertyList<SampleUnit>();
        public EntityList<SampleLesson> Children { get; set; } = new EntityList<SampleLesson>();
    }

    public class SampleQuizLesson : SampleLesson
    {
        public int NumQuestions { get; set; }
    }

    public class SampleUnit : DataEntity
    {
        public string Text { get; set; }
    }

    public class SampleGroup : DataEntity
    {
        public string Name { get; set; }
    }

    public class SampleMember : DataEntity
    {
        public string Email { get; set; }
        public string Tag { get; set; }
        public EntityList<SampleGroup> Groups { get; set; } = new EntityList<SampleGroup>();
        public EntityItem<SampleMember> ReportsTo { get; set; } = new EntityItem<SampleMember>();
    }

    public class SampleNote : DataEntity
    {
        public string Tag { get; set; }
        public string Title { get; set; }
        public string Text { get; set; }
        public Guid? MemberId { get; set; }
        public DateTime? DueDate { get; set; }
        public bool Done { get; set; }
        public Guid[] Readers { get; set; }
    }

    public class StoreTests
    {
        private readonly ICacheService cache = new CacheService();
        private readonly ContentService content;
        private readonly PublishedContentService publishedContent;
        private readonly EntityService entities;
        private readonly string tag = Guid.NewGuid().ToString("N");

        public StoreTests()
        {
            TestStore.Init();
            content = new ContentService(cache);
            publishedContent = new PublishedContentService(cache);
            entities = new EntityService(cache);
        }

        private QueryParameter Tagged => new QueryParameter { Field = "Tag", Value = tag };

        private async Task<SampleCourse> SaveCourse()
        {
            SampleCourse course = new SampleCourse { Name = "Course", Category = tag };
            SampleLesson first = new SampleLesson { Name = "First" };
            first.Units.Add(new SampleUnit { Text = "Unit" });
            first.Children.Add(new SampleLesson { Name = "Nested" });
            course.Children.Add(first);
            course.Children.Add(new SampleQuizLesson { Name = "Second", NumQuestions = 3 });
            await content.Save(course, 99);
            return course;
        }

        [Fact]
        public async Task SaveMakesNewVersionAndRestoreBringsItBack()
        {
            SampleCourse course = new SampleCourse { Name = "One", Category = tag };
            await content.Save(course);
            Guid first = course.Version.Value;
            DateTime? created = course.DateCreated;
            course.Name = "Two";
            await content.Save(course);

            Assert.NotEqual(first, course.Version);
            Assert.Equal("Two", (await content.GetById<SampleCourse>(course.Id.Value)).Name);
            Assert.Equal(new[] { "Two", "One" }, (await entities.GetAllVersions(course.Id.Value)).Cast<SampleCourse>().Select(c => c.Name));

            SampleCourse old = await content.GetById<SampleCourse>(course.Id.Value, first);
            Assert.Equal("One", old.Name);
            await content.Save(old);
            SampleCourse restored = await content.GetById<SampleCourse>(course.Id.Value);
            Assert.Equal("One", restored.Name);
            Assert.Equal(created, restored.DateCreated);
            Assert.Equal(3, (await entities.GetAllVersions(course.Id.Value)).Count);
        }

        [Fact]
        public async Task PublishedReadsSeeOnlyThePublishedVersion()
        {
            SampleCourse course = await SaveCourse();
            Assert.Null(await publishedContent.GetById<SampleCourse>(course.Id.Value));

            await content.Publish(course.Id.Value, true, null);
            course.Name = "Draft";
            await content.Save(course, 0);

            SampleCourse published = await publishedContent.GetById<SampleCourse>(course.Id.Value);
            Assert.Equal("Course", published.Name);
            Assert.Equal(2, published.Children.Count);
            Assert.Equal("Draft", (await content.GetById<SampleCourse>(course.Id.Value)).Name);
            Assert.Single((await publishedContent.GetAll<SampleCourse>(new List<QueryParameter> { new QueryParameter { Field = "Category", Value = tag } })).Content);

            SampleNote note = new SampleNote { Tag = tag };
            await entities.Save(note);
            Assert.NotNull(await new PublishedEntityService(cache).GetById<SampleNote>(note.Id.Value));

            await content.Unpublish(course.Id.Value, false, null);
            Assert.Null(await publishedContent.GetById<SampleCourse>(course.Id.Value));
        }

        [Fact]
        public async Task SoftDeleteHidesAndUndeleteRestores()
        {
            SampleNote note = new SampleNote { Tag = tag };
            await entities.Save(note);
            await entities.Delete(note.Id.Value, null);

            Assert.Null(await entities.GetById<SampleNote>(note.Id.Value));
            Assert.NotNull(await entities.GetById<SampleNote>(note.Id.Value, ignoreDeleted: true));
            Assert.Empty((await entities.GetAll<SampleNote>(new List<QueryParameter> { Tagged })).Content);
            Assert.Single((await entities.GetAll<SampleNote>(new List<QueryParameter> { Tagged }, ignoreDeleted: true)).Content);

            await entities.Undelete(note.Id.Value, null);
            Assert.NotNull(await entities.GetById<SampleNote>(note.Id.Value));
        }

        [Fact]
        public async Task RelationshipsLoadToTheAskedLevelWithConcreteTypes()
        {
            SampleCourse course = await SaveCourse();

            SampleCourse flat = await content.GetById<SampleCourse>(course.Id.Value, levels: 0);
            Assert.Empty(flat.Children);

            SampleCourse one = await content.GetById<SampleCourse>(course.Id.Value, levels: 1);
            Assert.Equal(new[] { "First", "Second" }, one.Children.Select(c => c.Name));
            Assert.IsType<SampleQuizLesson>(one.Children[1]);
            Assert.Equal(1, one.Children[1].SortOrder);
            Assert.Equal("Unit", one.Children[0].Units.Single().Text);
            Assert.Empty(one.Children[0].Children);
            Assert.Single((await content.GetById<SampleLesson>(one.Children[0].Id.Value, levels: 0)).Units);

            DataEntity deep = await entities.GetById<DataEntity>(course.Id.Value, levels: 2);
            SampleLesson first = ((SampleCourse)deep).Children[0];
            Assert.Equal("Nested", first.Children.Single().Name);

            SampleCourse quizzesOnly = await content.GetById<SampleCourse>(course.Id.Value, 99, new[] { typeof(SampleQuizLesson) });
            Assert.IsType<SampleQuizLesson>(quizzesOnly.Children.Single());

            ListResult<DataEntity> children = await content.GetAll<DataEntity>(null, null, false, course.Id, null, "Children");
            Assert.IsType<EntityList<DataEntity>>(children.Content);
            Assert.Equal(new[] { "First", "Second" }, children.Content.Cast<Content>().Select(c => c.Name));

            Guid nested = first.Children.Single().Id.Value;
            Assert.Equal(new[] { "First", "Course" }, (await content.GetAncestors(nested)).Cast<Content>().Select(c => c.Name));
            Assert.Equal(new[] { "Course", "First", "Nested" }, (await content.GetContentLineage(nested)).Cast<Content>().Select(c => c.Name));
        }

        [Fact]
        public async Task CriteriaSelectTheRightRows()
        {
            SampleGroup red = new SampleGroup { Name = "Red" };
            SampleMember boss = new SampleMember { Email = "boss@x", Tag = tag };
            SampleMember ann = new SampleMember { Email = "ann@x", Tag = tag };
            ann.Groups.Add(red);
            ann.ReportsTo.Entity = boss;
            SampleMember bob = new SampleMember { Email = "bob@x", Tag = tag };
            await entities.Save(boss);
            await entities.Save(ann);
            await entities.Save(bob);
            await entities.Save(new SampleNote { Tag = tag, Title = "a", MemberId = ann.Id, Done = true, Readers = new[] { bob.Id.Value } });
            await entities.Save(new SampleNote { Tag = tag, Title = "b", MemberId = bob.Id, DueDate = DateTime.UtcNow.AddDays(-1) });
            await entities.Save(new SampleNote { Tag = tag, Title = "c", DueDate = DateTime.UtcNow.AddDays(1) });

            async Task<string[]> Notes(params QueryParameter[] criteria) =>
                (await entities.GetAll<SampleNote>(criteria.Prepend(Tagged).ToList())).Content.Select(n => n.Title).OrderBy(t => t).ToArray();
            async Task<string[]> Members(params QueryParameter[] criteria) =>
                (await entities.GetAll<SampleMember>(criteria.Prepend(Tagged).ToList())).Content.Select(m => m.Email).OrderBy(e => e).ToArray();

            Assert.Equal(new[] { "a", "c" }, await Notes(new QueryParameter
            {
                OrGroup = new List<QueryParameter>
                {
                    new QueryParameter { Field = "done", Operator = QueryOperator.Is, Value = true },
                    new QueryParameter { AndGroup = new List<QueryParameter> { null, new QueryParameter { Field = "DueDate", Operator = QueryOperator.GreaterThanOrEqual, Value = DateTime.UtcNow } } }
                }
            }));
            Assert.Equal(new[] { "b" }, await Notes(new QueryParameter { Field = "DueDate", Operator = QueryOperator.LessThanOrEqualTo, Value = DateTime.UtcNow }));
            Assert.Empty(await Notes(new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqOneOf, Value = new Guid[0] }));
            Assert.Equal(new[] { "a" }, await Notes(new QueryParameter { Field = "Readers", Operator = QueryOperator.Contains, Value = "%" + bob.Id + "%" }));
            Assert.Equal(new[] { "c" }, await Notes(new QueryParameter { Field = "MemberId", Operator = QueryOperator.NotExists }));

            // Column join: notes whose member is in the Red group (relationship join one level further).
            QueryParameter redMember = new QueryParameter
            {
                RelatedObject = typeof(SampleMember),
                RelatedOperator = RelatedOperator.Has,
                Field = "MemberId",
                RelatedField = "Id",
                RelatedParameters = new List<QueryParameter>
                {
                    new QueryParameter { RelatedObject = typeof(SampleGroup), RelatedOperator = RelatedOperator.ContainsAny, RelatedField = "Groups", RelatedParameters = new List<QueryParameter> { new QueryParameter { Field = "Id", Operator = QueryOperator.In, Value = new[] { red.Id.Value } } } }
                }
            };
            Assert.Equal(new[] { "a" }, await Notes(redMember));
            redMember.RelatedOperator = RelatedOperator.DoesNotHave;
            Assert.Equal(new[] { "b", "c" }, await Notes(redMember));

            // Relationship joins in both directions, and EqualToField against the outer row.
            Assert.Equal(new[] { "ann@x" }, await Members(new QueryParameter { RelatedObject = typeof(SampleGroup), RelatedOperator = RelatedOperator.AndRelated, RelatedField = "Groups" }));
            Assert.Equal(new[] { "ann@x" }, await Members(new QueryParameter { RelatedObject = typeof(SampleMember), RelatedOperator = RelatedOperator.Contains, RelatedField = "ReportsTo", RelatedParameters = new List<QueryParameter> { Tagged } }));
            Assert.Equal(new[] { "boss@x" }, await Members(new QueryParameter { RelatedObject = typeof(SampleNote), RelatedOperator = RelatedOperator.NoneOf, RelatedParameters = new List<QueryParameter> { new QueryParameter { Field = "MemberId", Operator = QueryOperator.EqualToField, Value = "Id" } } }));

            // A non-filtering join copies its SelectFields into AdditionalFields (null where nothing matched).
            ListResult<SampleNote> withManager = await entities.GetAll<SampleNote>(new List<QueryParameter>
            {
                Tagged,
                new QueryParameter
                {
                    RelatedObject = typeof(SampleMember), RelatedOperator = RelatedOperator.NONE, Field = "MemberId", RelatedField = "Id",
                    RelatedParameters = new List<QueryParameter> { new QueryParameter { RelatedObject = typeof(SampleMember), RelatedOperator = RelatedOperator.RootQuery, RelatedField = "ReportsTo", SelectFields = new Dictionary<string, string> { { "Email", "ManagerEmail" } } } }
                }
            });
            Assert.Equal(3, withManager.TotalResults);
            Assert.Equal("boss@x", withManager.Content.Single(n => n.Title == "a").AdditionalFields["ManagerEmail"]);
            Assert.Null(withManager.Content.Single(n => n.Title == "b").AdditionalFields["ManagerEmail"]);
        }

        [Fact]
        public async Task TypeFiltersKeepOrDropSubtypes()
        {
            SampleCourse course = await SaveCourse();
            QueryParameter below = new QueryParameter { Field = "Name", Operator = QueryOperator.In, Value = new[] { "First", "Second" } };
            ListResult<SampleLesson> quizzes = await content.GetAll<SampleLesson>(new List<QueryParameter> { below, new QueryParameter { Type = typeof(SampleQuizLesson) } }, null, false, course.Id);
            Assert.Equal("Second", quizzes.Content.Single().Name);
            ListResult<SampleLesson> plain = await content.GetAll<SampleLesson>(new List<QueryParameter> { below, new QueryParameter { Type = typeof(SampleQuizLesson), Operator = QueryOperator.NotContains } }, null, false, course.Id);
            Assert.Equal("First", plain.Content.Single().Name);
        }

        [Fact]
        public async Task PagingAndSortCountAllMatches()
        {
            foreach (string title in new[] { "c", "a", "e", "b", "d" })
            {
                await entities.Save(new SampleNote { Tag = tag, Title = title });
            }

            ListResult<SampleNote> page = await entities.GetAll<SampleNote>(new List<QueryParameter> { Tagged }, new ListSettings { Sort = "title", SortAsc = false, Start = 1, PageSize = 2 });
            Assert.Equal(5, page.TotalResults);
            Assert.Equal(new[] { "d", "c" }, page.Content.Select(n => n.Title));

            ListResult<SampleNote> taken = await entities.GetAll<SampleNote>(new List<QueryParameter> { Tagged }, new ListSettings { Sort = "Title", Skip = 3, Take = 5 });
            Assert.Equal(new[] { "d", "e" }, taken.Content.Select(n => n.Title));
        }

        [Fact]
        public async Task SearchWeightsOrderResults()
        {
            await entities.Save(new SampleNote { Tag = tag, Title = "other", Text = "about apples" });
            await entities.Save(new SampleNote { Tag = tag, Title = "apples", Text = "nothing" });
            await entities.Save(new SampleNote { Tag = tag, Title = "apples", Text = "apples" });
            await entities.Save(new SampleNote { Tag = tag, Title = "pears", Text = "pears" });

            List<SearchField> fields = new List<SearchField> { new SearchField { Field = "title", Weight = 3 }, new SearchField { Field = "text", Weight = 1 } };
            ListResult<SampleNote> result = await entities.GetAll<SampleNote>(new List<QueryParameter> { Tagged }, null, false, null, null, null, null, "APPLE", fields);

            Assert.Equal(3, result.TotalResults);
            Assert.Equal(new[] { 4, 3, 1 }, result.SearchResults.Select(r => r.Score));
            Assert.Equal(new[] { "apples", "apples", "other" }, result.Content.Select(n => n.Title));
        }

        [Fact]
        public async Task CloneCopiesChildrenWithNewIds()
        {
            SampleCourse course = await SaveCourse();
            SampleCourse parent = new SampleCourse { Name = "Parent", Category = tag };
            await content.Save(parent);

            SampleCourse clone = (SampleCourse)await entities.CloneEntity(course.Id.Value, "Copy", parent.Id, "Children", RelationshipType.ParentChild);
            Assert.NotEqual(course.Id, clone.Id);

            SampleCourse loaded = await content.GetById<SampleCourse>(clone.Id.Value, levels: 3);
            Assert.Equal("Copy", loaded.Name);
            Assert.Equal(new[] { "First", "Second" }, loaded.Children.Select(c => c.Name));
            Assert.DoesNotContain(loaded.Children[0].Id, course.Children.Select(c => c.Id));
            Assert.Equal("Unit", loaded.Children[0].Units.Single().Text);
            Assert.NotEqual(course.Children[0].Units[0].Id, loaded.Children[0].Units[0].Id);
            Assert.Equal(clone.Id, (await content.GetAll<SampleCourse>(null, null, false, parent.Id, null, "Children")).Content.Single().Id);
        }

        [Fact]
        public async Task FieldUpdatesChangeTheCurrentRowInPlace()
        {
            SampleCourse course = new SampleCourse { Name = "Counted", Category = tag };
            await content.Save(course);
            await content.Publish(course, false, null);
            await content.AddToField(course.Id.Value, "likes", 2);
            await content.AddToField(course.Id.Value, "Likes", -1);
            await content.UpdateField(course.Id.Value, "Category", tag + "x");

            SampleCourse published = await publishedContent.GetById<SampleCourse>(course.Id.Value);
            Assert.Equal(1, published.Likes);
            Assert.Equal(tag + "x", published.Category);
            Assert.Equal(course.Version, published.Version);
            Assert.Single(await entities.GetAllVersions(course.Id.Value));
        }
    }
}
