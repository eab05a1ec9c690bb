/*
 * Shapes for querying entities and returning results: paging and sorting settings, nestable query
 * parameters, search scores, distinct value counts, activity counts by interval, sign-in results
 * and report refresh times. QueryParameter forms a tree through its group lists, and the other
 * types hold plain results.
 */
using System;
using System.Collections.Generic;

namespace Garmerio.Core.Models
{
    public class ListResult<T>
    {
        public IEnumerable<T> Content { get; set; }
        public int TotalResults { get; set; }
        public IEnumerable<SearchResult> SearchResults { get; set; }
    }

    public class ListSettings
    {
        public int PageSize { get; set; }
        public int Start { get; set; }
        public string Sort { get; set; }
        /// <summary>
        /// Sorting is ascending unless a caller sets this to false.
        /// </summary>
        public bool SortAsc { get; set; } = true;
        public int Skip { get; set; }
        public int? Take { get; set; }
        public bool UseListMode { get; set; }
    }

    public class QueryParameter
    {
        public string Field { get; set; }
        public QueryOperator Operator { get; set; }
        public object Value { get; set; }
        /// <summary>
        /// OrGroup, AndGroup and RelatedParameters hold further parameters, so one parameter can be
        /// the root of a nested tree.
        /// </summary>
        public List<QueryParameter> OrGroup { get; set; }
        public List<QueryParameter> AndGroup { get; set; }
        public Type RelatedObject { get; set; }
        public RelatedOperator RelatedOperator { get; set; }
        public string RelatedField { get; set; }
        public List<QueryParameter> RelatedParameters { get; set; }
        /// <summary>
        /// Keys and values are strings; the selected columns come back in
        /// DataEntity.AdditionalFields.
        /// </summary>
        public Dictionary<string, string> SelectFields { get; set; }
        public Type Type { get; set; }
        public string LineageField { get; set; }
    }

    public enum QueryOperator
    {
        Equal, EqualTo, Eq, Is, EqOneOf, AnyOf, In, NotIn, Contains, NotContains, StartsWith,
        LessThanOrEqualTo, LessThanOrEqual, GreaterThanOrEqual, Exists, NotExists, HasValue, NotNull, EqualToField
    }

    public enum RelatedOperator
    {
        IsNotNull, AndRelated, NOT, AND, EqOr, NONE, OrRelated, IsNot, ContainsAny, Contains, Is, Has,
        DoesNotHave, IsEmpty, TopicIsRole, TopicContainsRole, Relationship, Join, RootQuery, NoneOf, Any
    }

    /// <summary>
    /// Stored on each System.Relationship row beside its parent and child ids.
    /// </summary>
    public enum RelationshipType
    {
        None, OneToMany, ParentChild
    }

    public class SearchField
    {
        public Type Type { get; set; }
        public string Field { get; set; }
        public int Weight { get; set; }
    }

    public class SearchResult
    {
        public DataEntity Entity { get; set; }
        public int Score { get; set; }
    }

    public class UniqueValue<T>
    {
        public T Value { get; set; }
        public int Count { get; set; }
    }

    public enum ActivityInterval
    {
        Day, Week, Month, Year
    }

    public class ActivityResult
    {
        public ActivityInterval Interval { get; set; }
        /// <summary>
        /// Starts empty rather than null, so callers can add counts at once.
        /// </summary>
        public List<ActivityCount> Counts { get; set; } = new List<ActivityCount>();
    }

    public class ActivityCount
    {
        public DateTime Date { get; set; }
        /// <summary>
        /// An int, matching the codes kept in ActivityLog.ActivityType.
        /// </summary>
        public int ActivityType { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// T is limited to User or a subclass, so the result can carry an extended user type.
    /// </summary>
    public class AuthResult<T> where T : User
    {
        public AccessToken AccessToken { get; set; }
        public T User { get; set; }
    }

    public class AccessToken
    {
        public Guid Token { get; set; }
        public Guid UserId { get; set; }
        /// <summary>
        /// Ties a token to one user until Expiration.
        /// </summary>
        public DateTime Expiration { get; set; }
    }

    public class ReportTime
    {
        public string ReportType { get; set; }
        /// <summary>
        /// Null when no refresh time is recorded for that report type.
        /// </summary>
        public DateTime? LastRefresh { get; set; }
    }

    public enum IsolationLevel
    {
    }
}
