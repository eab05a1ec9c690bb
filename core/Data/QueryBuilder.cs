using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Garmerio.Core.Models;
using Microsoft.Data.Sqlite;

namespace Garmerio.Core.Data
{
    /// <summary>
    /// Turns criteria (QueryParameter trees) into SQLite over the store. Entity sources read the current row of each
    /// entity (Status.LatestVersion, or Status.PublishedVersion for published reads); every value becomes a parameter.
    /// </summary>
    public class QueryBuilder
    {
        /// <summary>A table alias in the query: its type and where its Status columns are (null for system and report types).</summary>
        public class Scope
        {
            public string Alias { get; set; }
            public Type Type { get; set; }
            /// <summary>
            /// Deleted and TypeId are null for system and report types, which turns off the Deleted
            /// mapping, TypeFilter and NotDeleted for them.
            /// </summary>
            public string Deleted { get; set; }
            public string TypeId { get; set; }
        }

        /// <summary>A column that a SelectFields entry copies into AdditionalFields.</summary>
        public class Selected
        {
            public string Sql { get; set; }
            public string Alias { get; set; }
            public Type Type { get; set; }
        }

        private enum Direction { None, Column, RelatedParent, CurrentParent }

        private readonly SqliteCommand command;
        /// <summary>
        /// Aliases a1, j2, c3 share one counter, so they never collide within a query.
        /// </summary>
        private int counter;

        public QueryBuilder(SqliteCommand command, bool published, Type rootType)
        {
            this.command = command;
            VersionColumn = Database.VersionColumn(published);
            Root = IsEntity(rootType)
                ? new Scope { Alias = "t", Type = rootType, Deleted = "s.[Deleted]", TypeId = "s.[EntityTypeId]" }
                : new Scope { Alias = "t", Type = rootType };
        }

        /// <summary>The Status column that gives the version a read sees.</summary>
        public string VersionColumn { get; }

        /// <summary>The main query's alias "t" (its Status row is "s").</summary>
        public Scope Root { get; }

        /// <summary>The FROM text of the root: its source and Status row.</summary>
        public string RootFrom => From(Root.Type, "t", "s");

        public static bool IsEntity(Type type)
        {
            return typeof(DataEntity).IsAssignableFrom(type);
        }

        /// <summary>Adds a parameter holding the stored form of a value and returns its name.</summary>
        public string Param(object value)
        {
            // Names follow the parameter count, so each call gets a new name as long as parameters
            // are only added.
            string name = "@p" + command.Parameters.Count;
            command.Parameter(name, value);
            return name;
        }

        /// <summary>The conditions joined by AND; "1" when there are none.</summary>
        public static string And(params string[] parts)
        {
            string[] present = parts.Where(p => !string.IsNullOrEmpty(p)).ToArray();
            // "1" keeps an empty filter valid SQL. Wrapping each part in parentheses keeps an
            // inner OR from binding across the ANDs.
            return present.Length == 0 ? "1" : string.Join(" AND ", present.Select(p => "(" + p + ")"));
        }

        /// <summary>The source of a type with its Status row at the version this read sees.</summary>
        public string From(Type type, string alias, string statusAlias)
        {
            string source = Database.Source(type) + " " + alias;
            if (!IsEntity(type))
            {
                return source;
            }

            // Joining on the version column keeps only the row of the version this read sees.
            // Entities with no such version drop out.
            return source + " JOIN [Status] " + statusAlias + " ON " + statusAlias + ".[EntityId] = " + alias + ".[Id] AND "
                + statusAlias + ".[" + VersionColumn + "] = " + alias + ".[Version]";
        }

        /// <summary>
        /// The SQL of a field in a scope: its column, Status.Deleted for "Deleted", the column of the persisted subtypes that
        /// have it (by version) when the scope's type lacks it, or NULL.
        /// </summary>
        public (string Sql, Type Type) Column(Scope scope, string field)
        {
            if (scope.Deleted != null && string.Equals(field, "Deleted", StringComparison.OrdinalIgnoreCase))
            {
                return (scope.Deleted, typeof(bool));
            }

            PropertyInfo property = Database.Column(scope.Type, field);
            if (property != null)
            {
                return (scope.Alias + ".[" + property.Name + "]", property.PropertyType);
            }

            if (IsEntity(scope.Type))
            {
                // A field found only on subtypes reads from the union of those subtypes' tables,
                // keyed by version. Its type is taken from the first subtype.
                Type[] owners = Database.Persisted(scope.Type).Where(t => Database.Column(t, field) != null).ToArray();
                if (owners.Length > 0)
                {
                    string union = string.Join(" UNION ALL ",
                        owners.Select(t => "SELECT [Version], [" + Database.Column(t, field).Name + "] AS [Value] FROM [" + Database.Table(t) + "]"));
                    return ("(SELECT x.[Value] FROM (" + union + ") x WHERE x.[Version] = " + scope.Alias + ".[Version])",
                        Database.Column(owners[0], field).PropertyType);
                }
            }
            // "NULL" tells callers that the field does not resolve.
            return ("NULL", typeof(object));
        }

        /// <summary>The criteria of a list as one condition (null entries skipped), or null when nothing filters.</summary>
        public string Where(IEnumerable<QueryParameter> parameters, Scope scope)
        {
            if (parameters == null)
            {
                return null;
            }

            List<string> parts = parameters.Where(p => p != null).Select(p => Condition(p, scope)).Where(c => c != null).ToList();
            return parts.Count == 0 ? null : And(parts.ToArray());
        }

        private string Condition(QueryParameter p, Scope scope)
        {
            List<string> parts = new List<string>();
            if (p.OrGroup != null)
            {
                // An option with no condition becomes "1", which makes the whole OR true.
                List<string> options = p.OrGroup.Where(q => q != null).Select(q => "(" + (Condition(q, scope) ?? "1") + ")").ToList();
                if (options.Count > 0)
                {
                    parts.Add(string.Join(" OR ", options));
                }
            }
            if (p.AndGroup != null)
            {
                parts.Add(Where(p.AndGroup, scope));
            }

            // Only the first of RelatedObject, Type or Field applies. AndGroup and OrGroup combine
            // with it.
            if (p.RelatedObject != null)
            {
                parts.Add(Related(p, scope));
            }
            else if (p.Type != null)
            {
                parts.Add(TypeFilter(p, scope));
            }
            else if (p.Field != null)
            {
                parts.Add(FieldCondition(p, scope));
            }

            parts.RemoveAll(string.IsNullOrEmpty);
            return parts.Count == 0 ? null : And(parts.ToArray());
        }

        private string TypeFilter(QueryParameter p, Scope scope)
        {
            if (scope.TypeId == null)
            {
                return null;
            }

            int[] ids = EntityTypes.Ids(command.Connection, p.Type);
            bool exclude = p.Operator == QueryOperator.NotContains || p.Operator == QueryOperator.NotIn;
            if (ids.Length == 0)
            {
                // No known ids means an including filter matches nothing and an excluding one
                // filters nothing.
                return exclude ? null : "0";
            }

            return scope.TypeId + (exclude ? " NOT IN (" : " IN (") + string.Join(", ", ids.Select(i => Param(i))) + ")";
        }

        private static bool IsList(object value)
        {
            // Strings and byte arrays are IEnumerable, but they count as single values.
            return value is IEnumerable && !(value is string) && !(value is byte[]);
        }

        /// <summary>The text with LIKE's wildcards (% and _) and the backslash escaped by a backslash, for LIKE ... ESCAPE '\'.</summary>
        public static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
        }

        private string In(string column, object value, bool not)
        {
            List<string> names = ((IEnumerable)value).Cast<object>().Select(v => Param(v)).ToList();
            if (names.Count == 0)
            {
                return not ? null : "0";
            }

            // One string element makes the whole IN compare case-insensitively.
            string collate = ((IEnumerable)value).Cast<object>().Any(v => v is string) ? " COLLATE NOCASE" : string.Empty;
            string list = column + collate + " IN (" + string.Join(", ", names) + ")";
            // Rows where the column is NULL count as not in the list, since plain NOT IN yields
            // NULL for them.
            return not ? "(" + column + " IS NULL OR NOT " + list + ")" : list;
        }

        private string FieldCondition(QueryParameter p, Scope scope)
        {
            (string column, Type type) = Column(scope, p.Field);
            object value = p.Value;
            switch (p.Operator)
            {
                case QueryOperator.EqualToField:
                    // The other field is always read from the root row, even inside a related
                    // scope.
                    return column + " = " + Column(Root, value?.ToString()).Sql;
                case QueryOperator.Exists:
                case QueryOperator.HasValue:
                case QueryOperator.NotNull:
                    return column + " IS NOT NULL";
                case QueryOperator.NotExists:
                    return column + " IS NULL";
                case QueryOperator.EqOneOf:
                case QueryOperator.AnyOf:
                case QueryOperator.In:
                    return IsList(value) ? In(column, value, false) : Equal(column, type, value);
                case QueryOperator.NotIn:
                    return IsList(value) ? In(column, value, true) : "NOT (" + Equal(column, type, value) + ")";
                case QueryOperator.Contains:
                    // A single Contains value is used as the LIKE pattern as given, with no
                    // wildcards added or escaped.
                    return IsList(value) ? In(column, value, false) : column + " LIKE " + Param(value?.ToString() ?? string.Empty);
                case QueryOperator.NotContains:
                    return IsList(value)
                        ? In(column, value, true)
                        : "(" + column + " IS NULL OR " + column + " NOT LIKE " + Param(value?.ToString() ?? string.Empty) + ")";
                case QueryOperator.StartsWith:
                    return column + " LIKE " + Param(Escape(value?.ToString() ?? string.Empty) + "%") + " ESCAPE '\\'";
                case QueryOperator.LessThanOrEqualTo:
                case QueryOperator.LessThanOrEqual:
                    return column + " <= " + Param(value);
                case QueryOperator.GreaterThanOrEqual:
                    return column + " >= " + Param(value);
                default:
                    return IsList(value) ? In(column, value, false) : Equal(column, type, value);
            }
        }

        private string Equal(string column, Type type, object value)
        {
            if (value == null)
            {
                return column + " IS NULL";
            }

            // A NULL bool column counts as false.
            if (value is bool || (Nullable.GetUnderlyingType(type) ?? type) == typeof(bool))
            {
                return "COALESCE(" + column + ", 0) = " + Param(value);
            }

            return column + " = " + Param(value) + (value is string ? " COLLATE NOCASE" : string.Empty);
        }

        private static PropertyInfo Relationship(Type type, string name)
        {
            return Database.Relationships(type).FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private static bool Fits(PropertyInfo container, Type other)
        {
            Type element = container.PropertyType.GetGenericArguments()[0];
            // Either side may be the more general type.
            return element.IsAssignableFrom(other) || other.IsAssignableFrom(element);
        }

        /// <summary>
        /// How a related criterion joins: a column join (Field and RelatedField both columns), or a relationship named by
        /// RelatedField on the related type (it is the parent) or on the current type (the current row is the parent).
        /// When both sides have it, a single-item container is read from the current row, a list from the related one.
        /// </summary>
        private Direction Link(QueryParameter p, Type current, out string property)
        {
            property = p.RelatedField;
            if (p.RelatedField == null)
            {
                return p.Field != null ? Direction.Column : Direction.None;
            }

            if (p.Field != null && Database.Column(p.RelatedObject, p.RelatedField) != null)
            {
                return Direction.Column;
            }

            PropertyInfo onRelated = Relationship(p.RelatedObject, p.RelatedField);
            PropertyInfo onCurrent = Relationship(current, p.RelatedField);
            bool relatedFits = onRelated != null && Fits(onRelated, current);
            bool currentFits = onCurrent != null && Fits(onCurrent, p.RelatedObject);
            Direction direction;
            if (relatedFits && currentFits)
            {
                // With relationships on both sides, a list on the current type makes the related
                // row the parent; a single item makes the current row the parent.
                direction = typeof(IList).IsAssignableFrom(onCurrent.PropertyType) ? Direction.RelatedParent : Direction.CurrentParent;
            }
            else if (relatedFits || (!currentFits && onRelated != null))
            {
                direction = Direction.RelatedParent;
            }
            else
            {
                direction = Direction.CurrentParent;
            }

            // The declared property name is used because ParentProperty is compared exactly and
            // case-sensitively.
            property = (direction == Direction.RelatedParent ? onRelated : onCurrent)?.Name ?? p.RelatedField;
            return direction;
        }

        private Scope NewScope(Type type, out string from)
        {
            string alias = "a" + (++counter);
            from = From(type, alias, alias + "s");
            return IsEntity(type)
                ? new Scope { Alias = alias, Type = type, Deleted = alias + "s.[Deleted]", TypeId = alias + "s.[EntityTypeId]" }
                : new Scope { Alias = alias, Type = type };
        }

        /// <summary>Related rows that are soft-deleted are left out, unless the criteria themselves ask about Deleted.</summary>
        private string NotDeleted(Scope related, List<QueryParameter> parameters)
        {
            return related.Deleted == null || References(parameters, "Deleted") ? null : related.Deleted + " = 0";
        }

        private static bool References(List<QueryParameter> parameters, string field)
        {
            return parameters != null && parameters.Any(p => p != null && (string.Equals(p.Field, field, StringComparison.OrdinalIgnoreCase)
                || References(p.OrGroup, field) || References(p.AndGroup, field)));
        }

        private string Related(QueryParameter p, Scope scope)
        {
            RelatedOperator op = p.RelatedOperator;
            // These operators add no condition here.
            if (op == RelatedOperator.NONE || op == RelatedOperator.OrRelated || op == RelatedOperator.RootQuery)
            {
                return null;
            }

            if (op == RelatedOperator.TopicIsRole || op == RelatedOperator.TopicContainsRole)
            {
                return Lineage(p, scope);
            }

            Scope related = NewScope(p.RelatedObject, out string from);
            string join = string.Empty;
            string link = null;
            string l = related.Alias + "l";
            switch (Link(p, scope.Type, out string property))
            {
                case Direction.Column:
                    link = Column(scope, p.Field).Sql + " = " + (p.RelatedField == null ? related.Alias + ".[Id]" : Column(related, p.RelatedField).Sql);
                    break;
                case Direction.RelatedParent:
                    join = " JOIN [Relationship] " + l + " ON " + l + ".[ParentId] = " + related.Alias + ".[Id] AND "
                        + l + ".[ParentVersion] = " + related.Alias + ".[Version]";
                    link = l + ".[ChildId] = " + scope.Alias + ".[Id] AND " + l + ".[ParentProperty] = " + Param(property);
                    break;
                case Direction.CurrentParent:
                    join = " JOIN [Relationship] " + l + " ON " + l + ".[ChildId] = " + related.Alias + ".[Id]";
                    link = l + ".[ParentId] = " + scope.Alias + ".[Id] AND " + l + ".[ParentVersion] = " + scope.Alias + ".[Version] AND "
                        + l + ".[ParentProperty] = " + Param(property);
                    break;
            }
            // Negated operators turn EXISTS into NOT EXISTS. IsEmpty also ignores
            // RelatedParameters, so any linked, non-deleted row makes it false.
            bool negate = op == RelatedOperator.DoesNotHave || op == RelatedOperator.NoneOf || op == RelatedOperator.NOT
                || op == RelatedOperator.IsNot || op == RelatedOperator.IsEmpty;
            string conditions = And(link, NotDeleted(related, p.RelatedParameters), op == RelatedOperator.IsEmpty ? null : Where(p.RelatedParameters, related));
            return (negate ? "NOT " : string.Empty) + "EXISTS (SELECT 1 FROM " + from + join + " WHERE " + conditions + ")";
        }

        /// <summary>
        /// TopicIsRole / TopicContainsRole: walks up from the row through LineageField links to the top (the topic or
        /// article), then tests its RelatedField relationship: empty (TopicIsRole) or holding a match (TopicContainsRole).
        /// </summary>
        private string Lineage(QueryParameter p, Scope scope)
        {
            string n = (++counter).ToString();
            string chain = "c" + n;
            // LineageField defaults to "Posts".
            string lineage = Param(p.LineageField ?? "Posts");
            string property = Param(p.RelatedField);
            // Each step up follows a LineageField link to a parent at the version this read sees.
            string up = "[Status] us{0} ON us{0}.[EntityId] = u{0}.[ParentId] AND us{0}.[" + VersionColumn
                + "] = u{0}.[ParentVersion] WHERE u{0}.[ParentProperty] = " + lineage;
            // The top is the row in the chain that has no LineageField parent.
            string top = "NOT EXISTS (SELECT 1 FROM [Relationship] u" + n + "t JOIN " + string.Format(up, n + "t")
                + " AND u" + n + "t.[ChildId] = " + chain + ".[x])";
            string roles;
            if (p.RelatedOperator == RelatedOperator.TopicIsRole)
            {
                // TopicIsRole holds when the top's RelatedField relationship has no links at all.
                roles = "NOT EXISTS (SELECT 1 FROM [Relationship] m" + n + " WHERE m" + n + ".[ParentId] = " + chain + ".[x] AND m"
                    + n + ".[ParentVersion] = cs" + n + ".[" + VersionColumn + "] AND m" + n + ".[ParentProperty] = " + property + ")";
            }
            else
            {
                Scope related = NewScope(p.RelatedObject, out string from);
                roles = "EXISTS (SELECT 1 FROM " + from + " JOIN [Relationship] m" + n + " ON m" + n + ".[ChildId] = " + related.Alias + ".[Id] WHERE "
                    + And("m" + n + ".[ParentId] = " + chain + ".[x] AND m" + n + ".[ParentVersion] = cs" + n + ".[" + VersionColumn
                            + "] AND m" + n + ".[ParentProperty] = " + property,
                        NotDeleted(related, p.RelatedParameters), Where(p.RelatedParameters, related)) + ")";
            }
            // The chain starts at the row itself, so a row with no parent is its own top. UNION
            // drops repeated ids, so a cyclic lineage ends.
            return "EXISTS (WITH RECURSIVE " + chain + "([x]) AS (SELECT " + scope.Alias
                + ".[Id] UNION SELECT u" + n + ".[ParentId] FROM [Relationship] u" + n + " JOIN " + chain
                + " ON u" + n + ".[ChildId] = " + chain + ".[x] JOIN " + string.Format(up, n)
                + ") SELECT 1 FROM " + chain + " JOIN [Status] cs" + n + " ON cs" + n + ".[EntityId] = " + chain + ".[x] WHERE "
                + top + " AND " + roles + ")";
        }

        /// <summary>
        /// The LEFT JOINs and columns that fill AdditionalFields from the SelectFields of the criteria (filtering or not), at
        /// any depth below the AND level. A relationship join also gives "{RelatedType}SortOrder", the link's SortOrder.
        /// Keys receives each join's Id column, so the best-matching row can be picked.
        /// </summary>
        public void Selection(IEnumerable<QueryParameter> parameters, Scope scope, StringBuilder joins, List<Selected> fields, List<string> keys)
        {
            if (parameters == null)
            {
                return;
            }

            foreach (QueryParameter p in parameters.Where(q => q != null))
            {
                Selection(p.AndGroup, scope, joins, fields, keys);
                if (p.RelatedObject == null || !Selects(p))
                {
                    continue;
                }

                Type type = p.RelatedObject;
                string alias = "j" + (++counter);
                // The related row's Status columns come through the derived table below as
                // __Deleted and __EntityTypeId.
                Scope related = IsEntity(type)
                    ? new Scope { Alias = alias, Type = type, Deleted = alias + ".[__Deleted]", TypeId = alias + ".[__EntityTypeId]" }
                    : new Scope { Alias = alias, Type = type };
                // Status is joined inside a derived table so the outer LEFT JOIN still keeps the
                // root row when no related row exists.
                string source = IsEntity(type)
                    ? "(SELECT x.*, xs.[EntityTypeId] AS [__EntityTypeId], xs.[Deleted] AS [__Deleted] FROM " + Database.Source(type)
                        + " x JOIN [Status] xs ON xs.[EntityId] = x.[Id] AND xs.[" + VersionColumn + "] = x.[Version])"
                    : Database.Source(type);
                // These conditions go in the ON clause, so a non-matching related row gives NULLs
                // instead of dropping the root row.
                string conditions = And(NotDeleted(related, p.RelatedParameters), Where(p.RelatedParameters, related));
                string l = alias + "l";
                string sort = null;
                switch (Link(p, scope.Type, out string property))
                {
                    case Direction.Column:
                        joins.Append(" LEFT JOIN " + source + " " + alias + " ON " + And(Column(scope, p.Field).Sql + " = "
                            + (p.RelatedField == null ? alias + ".[Id]" : Column(related, p.RelatedField).Sql), conditions));
                        break;
                    case Direction.RelatedParent:
                        joins.Append(" LEFT JOIN [Relationship] " + l + " ON " + l + ".[ChildId] = " + scope.Alias + ".[Id] AND "
                            + l + ".[ParentProperty] = " + Param(property)
                            + " LEFT JOIN " + source + " " + alias + " ON "
                            + And(alias + ".[Id] = " + l + ".[ParentId] AND " + alias + ".[Version] = " + l + ".[ParentVersion]", conditions));
                        sort = l + ".[SortOrder]";
                        break;
                    case Direction.CurrentParent:
                        joins.Append(" LEFT JOIN [Relationship] " + l + " ON " + l + ".[ParentId] = " + scope.Alias + ".[Id] AND "
                            + l + ".[ParentVersion] = " + scope.Alias + ".[Version] AND " + l + ".[ParentProperty] = " + Param(property)
                            + " LEFT JOIN " + source + " " + alias + " ON " + And(alias + ".[Id] = " + l + ".[ChildId]", conditions));
                        sort = l + ".[SortOrder]";
                        break;
                    default:
                        // With no link, the join rests on the conditions alone.
                        joins.Append(" LEFT JOIN " + source + " " + alias + " ON " + conditions);
                        break;
                }
                // Each join's Id feeds __missing in Select.
                keys.Add(alias + ".[Id]");
                if (p.SelectFields != null)
                {
                    foreach (KeyValuePair<string, string> field in p.SelectFields)
                    {
                        (string sql, Type fieldType) = Column(related, field.Key);
                        fields.Add(new Selected { Sql = sql, Alias = field.Value, Type = fieldType });
                    }
                    // "{RelatedType}SortOrder" is added unless it is already selected. It is NULL
                    // when no row joined.
                    string sortAlias = type.Name + "SortOrder";
                    if (sort != null && !p.SelectFields.ContainsValue(sortAlias))
                    {
                        fields.Add(new Selected
                        {
                            Sql = "CASE WHEN " + alias + ".[Id] IS NULL THEN NULL ELSE " + sort + " END",
                            Alias = sortAlias,
                            Type = typeof(int?)
                        });
                    }
                }
                // Nested related parameters join from this related scope.
                Selection(p.RelatedParameters, related, joins, fields, keys);
            }
        }

        private static bool Selects(QueryParameter p)
        {
            // A parameter selects when it or any nested related or AND-grouped parameter has
            // SelectFields.
            return p.SelectFields != null && p.SelectFields.Count > 0
                || p.RelatedParameters != null && p.RelatedParameters.Any(q => q != null
                    && (Selects(q) || q.AndGroup != null && q.AndGroup.Any(a => a != null && Selects(a))));
        }
    }
}
