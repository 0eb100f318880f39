// Stand-in for the CRM platform's query engine: runs QueryExpression and FetchXML over the
// in-memory organization, comparing values the way the platform's SQL does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace CrmPlatformStub
{
    public partial class Organization
    {
        /// <summary>The most rows one RetrieveMultiple returns, the server's page size.</summary>
        public int PageSize = 5000;

        EntityCollection Run(QueryExpression query)
        {
            IEnumerable<Entity> rows = Table(query.EntityName).Values.Where(r => Matches(r, query.Criteria));
            IOrderedEnumerable<Entity> ordered = null;
            foreach (OrderExpression order in query.Orders)
            {
                Func<Entity, object> key = r => Plain(r.Contains(order.AttributeName) ? r[order.AttributeName] : null);
                ordered = ordered == null
                    ? (order.OrderType == OrderType.Ascending ? rows.OrderBy(key, ValueComparer.Instance) : rows.OrderByDescending(key, ValueComparer.Instance))
                    : (order.OrderType == OrderType.Ascending ? ordered.ThenBy(key, ValueComparer.Instance) : ordered.ThenByDescending(key, ValueComparer.Instance));
            }
            List<Entity> found = (ordered ?? rows).ToList();
            if (query.TopCount.HasValue)
                found = found.Take(query.TopCount.Value).ToList();

            var result = new EntityCollection { EntityName = query.EntityName };
            var page = query.PageInfo;
            int total = found.Count;
            // A query that names no page size gets the server's page of PageSize rows.
            int size = page != null && page.Count > 0 ? page.Count : PageSize;
            int number = page != null ? Math.Max(page.PageNumber, 1) : 1;
            result.MoreRecords = total > number * size;
            // The paging cookie here holds only the page number, whereas the platform's paging
            // cookie also carries the first and last record ids of the page.
            result.PagingCookie = "<cookie page=\"" + number + "\" />";
            found = found.Skip((number - 1) * size).Take(size).ToList();
            if (page != null && page.ReturnTotalRecordCount)
                result.TotalRecordCount = total;
            result.Entities.AddRange(found.Select(r => Copy(r, query.ColumnSet)));
            return result;
        }

        bool Matches(Entity row, FilterExpression filter)
        {
            var results = filter.Conditions.Select(c => Matches(row, c)).Concat(filter.Filters.Select(f => Matches(row, f)));
            return filter.FilterOperator == LogicalOperator.And ? results.All(r => r) : !results.Any() || results.Any(r => r);
        }

        bool Matches(Entity row, ConditionExpression condition)
        {
            object value = Plain(row.Contains(condition.AttributeName) ? row[condition.AttributeName] : null);
            if (condition.Operator == ConditionOperator.Null) return value == null;
            if (condition.Operator == ConditionOperator.NotNull) return value != null;
            if (value == null) return false;
            Func<object, int> compare = given => ValueComparer.Instance.Compare(value, As(value, Plain(given)));
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                case ConditionOperator.In: return condition.Values.Any(v => compare(v) == 0);
                case ConditionOperator.NotEqual: return compare(condition.Values[0]) != 0;
                case ConditionOperator.LessThan: return compare(condition.Values[0]) < 0;
                case ConditionOperator.LessEqual: return compare(condition.Values[0]) <= 0;
                case ConditionOperator.GreaterThan: return compare(condition.Values[0]) > 0;
                case ConditionOperator.GreaterEqual: return compare(condition.Values[0]) >= 0;
            }
            // Only Null, NotNull, Equal, In and the four ordering operators are evaluated here;
            // any other operator throws, whereas the platform also evaluates operators such as
            // Like and BeginsWith.
            throw Fault("The condition operator " + condition.Operator + " is not supported here");
        }

        /// <summary>A stored or given value as a plain comparable value: numbers, ids, amounts.</summary>
        static object Plain(object value)
        {
            if (value is OptionSetValue) return (decimal)((OptionSetValue)value).Value;
            if (value is EntityReference) return ((EntityReference)value).Id;
            if (value is Money) return ((Money)value).Value;
            if (value is int || value is long || value is double || value is float || value is decimal)
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            return value;
        }

        /// <summary>A given value read in the type of the stored one, e.g. a Guid's text against an id.</summary>
        object As(object stored, object given)
        {
            if (given == null || given.GetType() == stored.GetType()) return given;
            string text = Convert.ToString(given, CultureInfo.InvariantCulture);
            if (stored is Guid) return Guid.Parse(text);
            if (stored is decimal) return decimal.Parse(text, CultureInfo.InvariantCulture);
            if (stored is bool) return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
            if (stored is DateTime)
            {
                DateTime date = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                return date.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(date.AddMinutes(localBias), DateTimeKind.Utc) : date.ToUniversalTime();
            }
            return text;
        }

        class ValueComparer : IComparer<object>
        {
            public static readonly ValueComparer Instance = new ValueComparer();

            public int Compare(object x, object y)
            {
                if (x == null || y == null) return (x == null ? 0 : 1) - (y == null ? 0 : 1);
                if (x is string && y is string) return string.Compare((string)x, (string)y, StringComparison.OrdinalIgnoreCase);
                if (x is DateTime && y is DateTime) return ((DateTime)x).ToUniversalTime().CompareTo(((DateTime)y).ToUniversalTime());
                if (x is IComparable && x.GetType() == y.GetType()) return ((IComparable)x).CompareTo(y);
                return Equals(x, y) ? 0 : string.CompareOrdinal(x.ToString(), y.ToString());
            }
        }
    }

    /// <summary>Turns a FetchXML query into the QueryExpression the engine runs.</summary>
    public static class FetchXml
    {
        static readonly Dictionary<string, ConditionOperator> Operators = new Dictionary<string, ConditionOperator>
        {
            { "eq", ConditionOperator.Equal }, { "ne", ConditionOperator.NotEqual }, { "neq", ConditionOperator.NotEqual },
            { "lt", ConditionOperator.LessThan }, { "le", ConditionOperator.LessEqual },
            { "gt", ConditionOperator.GreaterThan }, { "ge", ConditionOperator.GreaterEqual },
            { "null", ConditionOperator.Null }, { "not-null", ConditionOperator.NotNull }, { "in", ConditionOperator.In }
        };

        public static QueryExpression ToQuery(string fetchXml)
        {
            XElement fetch = XElement.Parse(fetchXml);
            // Only the direct attribute, all-attributes, order and filter children of the entity
            // element are read, so link-entity elements are ignored here, whereas the platform
            // joins the linked table.
            XElement entity = fetch.Element("entity");
            var query = new QueryExpression((string)entity.Attribute("name")) { ColumnSet = new ColumnSet(entity.Element("all-attributes") != null) };
            foreach (XElement attribute in entity.Elements("attribute"))
                query.ColumnSet.AddColumn((string)attribute.Attribute("name"));
            foreach (XElement order in entity.Elements("order"))
                query.AddOrder((string)order.Attribute("attribute"), (string)order.Attribute("descending") == "true" ? OrderType.Descending : OrderType.Ascending);
            foreach (XElement filter in entity.Elements("filter"))
                query.Criteria.AddFilter(Filter(filter));
            // A count attribute caps the result like top here, whereas in FetchXML the platform
            // reads count as the page size and a page attribute picks the page, so further pages
            // can follow.
            string top = (string)fetch.Attribute("top") ?? (string)fetch.Attribute("count");
            if (top != null)
                query.TopCount = int.Parse(top, CultureInfo.InvariantCulture);
            return query;
        }

        static FilterExpression Filter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (XElement condition in element.Elements("condition"))
            {
                ConditionOperator op;
                if (!Operators.TryGetValue((string)condition.Attribute("operator"), out op))
                    throw Organization.Fault("The FetchXML operator " + (string)condition.Attribute("operator") + " is not supported here");
                var values = condition.Attribute("value") != null ? new object[] { (string)condition.Attribute("value") }
                    : condition.Elements("value").Select(v => (object)v.Value).ToArray();
                filter.AddCondition(new ConditionExpression((string)condition.Attribute("attribute"), op, values));
            }
            foreach (XElement child in element.Elements("filter"))
                filter.AddFilter(Filter(child));
            return filter;
        }
    }
}
