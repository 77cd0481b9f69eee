// The evaluation of the MongoDB server stand-in: filters (equality, $eq/$ne, $gt/$gte/$lt/$lte, $in/$nin, $and/$or/$nor,
// $not, $exists, $regex with options, $elemMatch, dotted paths through arrays), sorts, projections, updates ($set,
// $unset, $inc, replacement) and the aggregation stages the Core sends ($match, $project, $unwind, $group, $sort, $skip,
// $limit) with their field paths and accumulators, in the server's order of types.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace Stubs.MongoDb
{
    public static class Query
    {
        public static IEnumerable<BsonDocument> Filter(IEnumerable<BsonDocument> documents, BsonDocument filter)
        {
            return documents.Where(x => Matches(x, filter)).ToList();
        }

        public static bool Matches(BsonDocument document, BsonDocument filter)
        {
            foreach (var element in filter)
            {
                switch (element.Name)
                {
                    // An empty array makes $and and $nor match and $or fail here, whereas mongod
                    // refuses an empty array for all three.
                    case "$and":
                        if (!element.Value.AsBsonArray.All(x => Matches(document, x.AsBsonDocument))) return false;
                        break;
                    case "$or":
                        if (!element.Value.AsBsonArray.Any(x => Matches(document, x.AsBsonDocument))) return false;
                        break;
                    case "$nor":
                        if (element.Value.AsBsonArray.Any(x => Matches(document, x.AsBsonDocument))) return false;
                        break;
                    default:
                        if (element.Name.StartsWith("$", StringComparison.Ordinal))
                        {
                            // $expr, $text, $where and $comment are refused here too, and mongod
                            // accepts all of them at the top level.
                            throw new CommandException(2, "BadValue", "unknown top level operator: " + element.Name);
                        }
                        if (!Condition(Values(document, element.Name), element.Value)) return false;
                        break;
                }
            }
            return true;
        }

        /// <summary>The values at a dotted path; a path through an array goes on in each of its documents.</summary>
        public static List<BsonValue> Values(BsonValue value, string path)
        {
            var values = new List<BsonValue>();
            Collect(value, path.Split('.'), 0, values);
            return values;
        }

        public static IEnumerable<BsonDocument> Sort(IEnumerable<BsonDocument> documents, BsonDocument sort)
        {
            var keys = sort.Elements.ToList();
            var list = documents.Select((document, index) => new KeyValuePair<int, BsonDocument>(index, document)).ToList();
            // Equal keys keep the order of insertion.
            list.Sort((a, b) =>
            {
                foreach (var key in keys)
                {
                    // A field holding an array is compared as the whole array, whereas mongod
                    // sorts by its smallest item ascending and its largest item descending.
                    var order = Compare(First(a.Value, key.Name), First(b.Value, key.Name)) * (key.Value.ToInt32() < 0 ? -1 : 1);
                    if (order != 0) return order;
                }
                return a.Key.CompareTo(b.Key);
            });
            return list.Select(x => x.Value).ToList();
        }

        public static BsonDocument Project(BsonDocument document, BsonDocument projection)
        {
            // Excludes only when every field excludes; _id, kept unless excluded, may stand beside exclusions.
            var including = projection.Any(x => !IsExclusion(x.Value) && (x.Name != "_id" || projection.ElementCount == 1 || !IsInclusion(x.Value)));
            if (!including)
            {
                var copy = document.DeepClone().AsBsonDocument;
                foreach (var element in projection.Where(x => IsExclusion(x.Value)))
                {
                    Unset(copy, element.Name);
                }
                return copy;
            }
            var result = new BsonDocument();
            if (!projection.Contains("_id") && document.Contains("_id"))
            {
                result["_id"] = document["_id"];
            }
            foreach (var element in projection)
            {
                // An exclusion beside inclusions is dropped silently here, whereas mongod refuses
                // a projection that mixes them on any field but _id.
                if (IsExclusion(element.Value))
                {
                    continue;
                }
                // A dotted inclusion such as a.b takes only the first value the path reaches, so
                // over an array of documents it gives a: {b: first value} rather than the array of
                // documents holding b that mongod keeps.
                var value = IsInclusion(element.Value) ? First(document, element.Name) : Evaluate(document, element.Value);
                if (value != null)
                {
                    Set(result, element.Name, value);
                }
            }
            return result;
        }

        public static IEnumerable<BsonDocument> Aggregate(IEnumerable<BsonDocument> documents, BsonArray pipeline)
        {
            foreach (BsonDocument stage in pipeline)
            {
                var argument = stage[0];
                switch (stage.GetElement(0).Name)
                {
                    case "$match":
                        documents = Filter(documents, argument.AsBsonDocument);
                        break;
                    case "$project":
                        documents = documents.Select(x => Project(x, argument.AsBsonDocument)).ToList();
                        break;
                    case "$unwind":
                        documents = Unwind(documents, argument.IsString ? new BsonDocument("path", argument) : argument.AsBsonDocument);
                        break;
                    case "$group":
                        documents = Group(documents, argument.AsBsonDocument);
                        break;
                    case "$sort":
                        documents = Sort(documents, argument.AsBsonDocument);
                        break;
                    case "$skip":
                        documents = documents.Skip(argument.ToInt32()).ToList();
                        break;
                    case "$limit":
                        documents = documents.Take(argument.ToInt32()).ToList();
                        break;
                    default:
                        Console.WriteLine("MongoDB stand-in: unknown aggregation stage {0}", stage.GetElement(0).Name);
                        throw new CommandException(40324, "Location40324", "Unrecognized pipeline stage name: '" + stage.GetElement(0).Name + "'");
                }
            }
            return documents;
        }

        public static void Update(BsonDocument document, BsonDocument update)
        {
            if (!update.Names.Any(x => x.StartsWith("$", StringComparison.Ordinal)))
            {
                var id = document.GetValue("_id", null);
                document.Clear();
                if (id != null)
                {
                    document["_id"] = id;
                }
                // A replacement's own _id is dropped and the stored _id kept, whereas mongod
                // refuses a replacement that changes _id.
                document.AddRange(update.Where(x => x.Name != "_id"));
                return;
            }
            foreach (var operation in update)
            {
                foreach (var field in operation.Value.AsBsonDocument)
                {
                    switch (operation.Name)
                    {
                        case "$set":
                            Set(document, field.Name, field.Value);
                            break;
                        case "$unset":
                            Unset(document, field.Name);
                            break;
                        case "$inc":
                            var old = First(document, field.Name);
                            Set(document, field.Name, old == null ? field.Value : Add(old, field.Value));
                            break;
                        case "$setOnInsert":
                            break;
                        default:
                            // Every other operator, such as $push, $addToSet, $pull, $min, $max,
                            // $mul or $rename, is refused here, though mongod supports them.
                            throw new CommandException(9, "FailedToParse", "Unknown modifier: " + operation.Name);
                    }
                }
            }
        }

        /// <summary>A new document from a filter's equalities, for an upsert.</summary>
        public static BsonDocument Upserted(BsonDocument query)
        {
            var document = new BsonDocument();
            // Operator documents are skipped, so {a: {$eq: 5}} and equalities inside $and give no
            // field here, though mongod seeds the new document from both.
            foreach (var element in query.Where(x => !x.Name.StartsWith("$", StringComparison.Ordinal) && !IsOperators(x.Value)))
            {
                Set(document, element.Name, element.Value);
            }
            if (!document.Contains("_id"))
            {
                document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            }
            return document;
        }

        /// <summary>The server's order: types by their canonical rank (numbers together), then values within a type.</summary>
        public static int Compare(BsonValue a, BsonValue b)
        {
            a = a ?? BsonNull.Value;
            b = b ?? BsonNull.Value;
            var rank = Rank(a).CompareTo(Rank(b));
            if (rank != 0) return rank;
            switch (a.BsonType)
            {
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128:
                    return a.ToDecimal().CompareTo(b.ToDecimal());
                case BsonType.String:
                case BsonType.Symbol:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                case BsonType.Document:
                    return CompareSequences(a.AsBsonDocument.Elements.SelectMany(x => new BsonValue[] { x.Name, x.Value }), b.AsBsonDocument.Elements.SelectMany(x => new BsonValue[] { x.Name, x.Value }));
                case BsonType.Array:
                    return CompareSequences(a.AsBsonArray, b.AsBsonArray);
                case BsonType.Binary:
                    var x1 = a.AsBsonBinaryData;
                    var y1 = b.AsBsonBinaryData;
                    var order = x1.Bytes.Length.CompareTo(y1.Bytes.Length);
                    if (order == 0) order = ((int)x1.SubType).CompareTo((int)y1.SubType);
                    for (var i = 0; order == 0 && i < x1.Bytes.Length; i++) order = x1.Bytes[i].CompareTo(y1.Bytes[i]);
                    return order;
                case BsonType.ObjectId:
                    return a.AsObjectId.CompareTo(b.AsObjectId);
                case BsonType.Boolean:
                    return a.AsBoolean.CompareTo(b.AsBoolean);
                case BsonType.DateTime:
                    return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case BsonType.Timestamp:
                    return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case BsonType.RegularExpression:
                    return string.CompareOrdinal(a.ToString(), b.ToString());
                default:
                    return 0;
            }
        }

        private static int CompareSequences(IEnumerable<BsonValue> a, IEnumerable<BsonValue> b)
        {
            var x = a.ToList();
            var y = b.ToList();
            for (var i = 0; i < Math.Min(x.Count, y.Count); i++)
            {
                var order = Compare(x[i], y[i]);
                if (order != 0) return order;
            }
            return x.Count.CompareTo(y.Count);
        }

        private static int Rank(BsonValue value)
        {
            switch (value.BsonType)
            {
                case BsonType.MinKey: return 0;
                case BsonType.Undefined:
                case BsonType.Null: return 1;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128: return 2;
                case BsonType.Symbol:
                case BsonType.String: return 3;
                case BsonType.Document: return 4;
                case BsonType.Array: return 5;
                case BsonType.Binary: return 6;
                case BsonType.ObjectId: return 7;
                case BsonType.Boolean: return 8;
                case BsonType.DateTime: return 9;
                case BsonType.Timestamp: return 10;
                case BsonType.RegularExpression: return 11;
                default: return 12;
            }
        }

        private static void Collect(BsonValue value, string[] parts, int index, List<BsonValue> values)
        {
            if (index == parts.Length)
            {
                values.Add(value);
                return;
            }
            if (value.IsBsonDocument)
            {
                BsonValue child;
                if (value.AsBsonDocument.TryGetValue(parts[index], out child))
                {
                    Collect(child, parts, index + 1, values);
                }
            }
            else if (value.IsBsonArray)
            {
                int position;
                if (int.TryParse(parts[index], out position) && position < value.AsBsonArray.Count)
                {
                    Collect(value.AsBsonArray[position], parts, index + 1, values);
                }
                foreach (var item in value.AsBsonArray.Where(x => x.IsBsonDocument))
                {
                    Collect(item, parts, index, values);
                }
            }
        }

        private static BsonValue First(BsonDocument document, string path)
        {
            return Values(document, path).FirstOrDefault();
        }

        private static bool IsOperators(BsonValue value)
        {
            return value.IsBsonDocument && value.AsBsonDocument.ElementCount > 0 && value.AsBsonDocument.GetElement(0).Name.StartsWith("$", StringComparison.Ordinal);
        }

        private static bool Condition(List<BsonValue> values, BsonValue condition)
        {
            if (!IsOperators(condition))
            {
                return Operator(values, "$eq", condition, null);
            }
            var document = condition.AsBsonDocument;
            return document.Where(x => x.Name != "$options").All(x => Operator(values, x.Name, x.Value, document));
        }

        /// <summary>The values and, for an array, each of its items: what a comparison with a field matches against.</summary>
        private static IEnumerable<BsonValue> Candidates(List<BsonValue> values)
        {
            return values.SelectMany(x => x.IsBsonArray ? new[] { x }.Concat(x.AsBsonArray) : new[] { x });
        }

        private static bool Equal(BsonValue a, BsonValue b)
        {
            return Rank(a) == Rank(b) && Compare(a, b) == 0;
        }

        private static bool Operator(List<BsonValue> values, string name, BsonValue argument, BsonDocument all)
        {
            switch (name)
            {
                case "$eq":
                    if (argument.IsBsonRegularExpression)
                    {
                        return Candidates(values).Any(x => x.IsString && ToRegex(argument.AsBsonRegularExpression).IsMatch(x.AsString));
                    }
                    return argument.IsBsonNull && values.Count == 0 || Candidates(values).Any(x => Equal(x, argument));
                case "$ne":
                    return !Operator(values, "$eq", argument, null);
                case "$gt":
                    return Candidates(values).Any(x => Rank(x) == Rank(argument) && Compare(x, argument) > 0);
                case "$gte":
                    return Candidates(values).Any(x => Rank(x) == Rank(argument) && Compare(x, argument) >= 0);
                case "$lt":
                    return Candidates(values).Any(x => Rank(x) == Rank(argument) && Compare(x, argument) < 0);
                case "$lte":
                    return Candidates(values).Any(x => Rank(x) == Rank(argument) && Compare(x, argument) <= 0);
                case "$in":
                    return argument.AsBsonArray.Any(x => Operator(values, "$eq", x, null));
                case "$nin":
                    return !Operator(values, "$in", argument, null);
                case "$exists":
                    return (values.Count > 0) == argument.ToBoolean();
                case "$regex":
                    var options = all.GetValue("$options", argument.IsBsonRegularExpression ? argument.AsBsonRegularExpression.Options : string.Empty).AsString;
                    var regex = ToRegex(new BsonRegularExpression(argument.IsString ? argument.AsString : argument.AsBsonRegularExpression.Pattern, options));
                    return Candidates(values).Any(x => x.IsString && regex.IsMatch(x.AsString));
                case "$not":
                    return !(argument.IsBsonRegularExpression ? Operator(values, "$eq", argument, null) : Condition(values, argument));
                case "$elemMatch":
                    var element = argument.AsBsonDocument;
                    return values.Where(x => x.IsBsonArray).SelectMany(x => x.AsBsonArray).Any(x => IsOperators(element)
                        ? Condition(new List<BsonValue> { x }, element)
                        : x.IsBsonDocument && Matches(x.AsBsonDocument, element));
                case "$size":
                    return values.Any(x => x.IsBsonArray && x.AsBsonArray.Count == argument.ToInt32());
                case "$all":
                    return argument.AsBsonArray.All(x => Operator(values, "$eq", x, null));
                default:
                    Console.WriteLine("MongoDB stand-in: unknown query operator {0}", name);
                    // $type, $mod, $bitsAllSet and the geospatial operators, among others, fail
                    // here, though mongod evaluates them.
                    throw new CommandException(2, "BadValue", "unknown operator: " + name);
            }
        }

        private static Regex ToRegex(BsonRegularExpression expression)
        {
            var options = RegexOptions.None;
            foreach (var option in expression.Options)
            {
                switch (option)
                {
                    case 'i': options |= RegexOptions.IgnoreCase; break;
                    case 'm': options |= RegexOptions.Multiline; break;
                    case 's': options |= RegexOptions.Singleline; break;
                    case 'x': options |= RegexOptions.IgnorePatternWhitespace; break;
                }
            }
            return new Regex(expression.Pattern, options);
        }

        private static bool IsExclusion(BsonValue value)
        {
            return (value.IsNumeric || value.IsBoolean) && !value.ToBoolean();
        }

        private static bool IsInclusion(BsonValue value)
        {
            return (value.IsNumeric || value.IsBoolean) && value.ToBoolean();
        }

        /// <summary>An aggregation expression: "$path", a document of expressions, an array of them, $literal, or a literal; null where a path is missing.</summary>
        private static BsonValue Evaluate(BsonDocument document, BsonValue expression)
        {
            if (expression.IsString && expression.AsString.StartsWith("$", StringComparison.Ordinal))
            {
                if (expression.AsString == "$$ROOT")
                {
                    return document;
                }
                var values = Values(document, expression.AsString.Substring(1));
                // A dotted path that reaches a single value gives that value bare, whereas mongod
                // gives an array whenever the path crosses an array, for example [1] for $a.b over
                // a: [{b: 1}].
                return values.Count == 0 ? null : expression.AsString.Contains('.') && values.Count > 1 ? new BsonArray(values) : values[0];
            }
            if (IsOperators(expression))
            {
                var name = expression.AsBsonDocument.GetElement(0).Name;
                if (name == "$literal")
                {
                    return expression[0];
                }
                Console.WriteLine("MongoDB stand-in: unknown expression operator {0}", name);
                // Every expression operator but $literal, such as $add, $concat or $cond, is
                // refused here, and so are the $slice and $elemMatch projection operators that
                // mongod allows in a find projection.
                throw new CommandException(31325, "Location31325", "Unknown expression " + name);
            }
            if (expression.IsBsonDocument)
            {
                var result = new BsonDocument();
                foreach (var element in expression.AsBsonDocument)
                {
                    var value = Evaluate(document, element.Value);
                    if (value != null)
                    {
                        result[element.Name] = value;
                    }
                }
                return result;
            }
            if (expression.IsBsonArray)
            {
                return new BsonArray(expression.AsBsonArray.Select(x => Evaluate(document, x) ?? BsonNull.Value));
            }
            return expression;
        }

        private static IEnumerable<BsonDocument> Unwind(IEnumerable<BsonDocument> documents, BsonDocument specification)
        {
            var path = specification["path"].AsString.Substring(1);
            // includeArrayIndex is ignored here, whereas mongod adds each item's index under that
            // field.
            var preserve = specification.GetValue("preserveNullAndEmptyArrays", false).ToBoolean();
            var result = new List<BsonDocument>();
            foreach (var document in documents)
            {
                var value = First(document, path);
                if (value != null && value.IsBsonArray && value.AsBsonArray.Count > 0)
                {
                    foreach (var item in value.AsBsonArray)
                    {
                        var copy = document.DeepClone().AsBsonDocument;
                        Set(copy, path, item);
                        result.Add(copy);
                    }
                }
                else if (preserve || value != null && !value.IsBsonNull && !value.IsBsonArray)
                {
                    result.Add(document);
                }
            }
            return result;
        }

        private static IEnumerable<BsonDocument> Group(IEnumerable<BsonDocument> documents, BsonDocument specification)
        {
            var groups = new List<KeyValuePair<BsonValue, List<BsonDocument>>>();
            foreach (var document in documents)
            {
                var key = Evaluate(document, specification["_id"]) ?? BsonNull.Value;
                var group = groups.FirstOrDefault(x => Equal(x.Key, key));
                if (group.Value == null)
                {
                    group = new KeyValuePair<BsonValue, List<BsonDocument>>(key, new List<BsonDocument>());
                    groups.Add(group);
                }
                group.Value.Add(document);
            }
            return groups.Select(group =>
            {
                var result = new BsonDocument("_id", group.Key);
                foreach (var field in specification.Where(x => x.Name != "_id"))
                {
                    var accumulator = field.Value.AsBsonDocument.GetElement(0);
                    var values = group.Value.Select(x => Evaluate(x, accumulator.Value)).ToList();
                    result[field.Name] = Accumulate(accumulator.Name, values);
                }
                return result;
            }).ToList();
        }

        private static BsonValue Accumulate(string name, List<BsonValue> values)
        {
            var present = values.Where(x => x != null && !x.IsBsonNull).ToList();
            switch (name)
            {
                case "$sum":
                    return present.Where(x => x.IsNumeric).Aggregate((BsonValue)0, Add);
                case "$avg":
                    var numbers = present.Where(x => x.IsNumeric).ToList();
                    return numbers.Count == 0 ? (BsonValue)BsonNull.Value : numbers.Average(x => x.ToDouble());
                case "$max":
                    return present.Count == 0 ? BsonNull.Value : present.Aggregate((a, b) => Compare(a, b) >= 0 ? a : b);
                case "$min":
                    return present.Count == 0 ? BsonNull.Value : present.Aggregate((a, b) => Compare(a, b) <= 0 ? a : b);
                case "$first":
                    return values.FirstOrDefault() ?? BsonNull.Value;
                case "$last":
                    return values.LastOrDefault() ?? BsonNull.Value;
                case "$push":
                    return new BsonArray(values.Where(x => x != null));
                case "$addToSet":
                    var set = new BsonArray();
                    foreach (var value in values.Where(x => x != null && !set.Any(y => Equal(x, y))))
                    {
                        set.Add(value);
                    }
                    return set;
                default:
                    Console.WriteLine("MongoDB stand-in: unknown accumulator {0}", name);
                    // Accumulators beyond those above, such as $count or $stdDevPop, fail here,
                    // though mongod has them.
                    throw new CommandException(15952, "Location15952", "unknown group operator '" + name + "'");
            }
        }

        private static BsonValue Add(BsonValue a, BsonValue b)
        {
            if (a.IsDouble || b.IsDouble)
            {
                return a.ToDouble() + b.ToDouble();
            }
            if (a.IsInt64 || b.IsInt64)
            {
                return a.ToInt64() + b.ToInt64();
            }
            var sum = (long)a.ToInt32() + b.ToInt32();
            return sum > int.MaxValue || sum < int.MinValue ? (BsonValue)sum : (int)sum;
        }

        private static void Set(BsonDocument document, string path, BsonValue value)
        {
            var parts = path.Split('.');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                BsonValue child;
                // A scalar or array in the way is replaced by a new document here, whereas mongod
                // refuses the path through a scalar and, for a numeric part such as a.0, sets that
                // item of the array.
                if (!document.TryGetValue(parts[i], out child) || !child.IsBsonDocument)
                {
                    child = new BsonDocument();
                    document[parts[i]] = child;
                }
                document = child.AsBsonDocument;
            }
            document[parts[parts.Length - 1]] = value;
        }

        private static void Unset(BsonDocument document, string path)
        {
            var parts = path.Split('.');
            for (var i = 0; i < parts.Length - 1; i++)
            {
                BsonValue child;
                // A path through an array stops here, so nothing is removed, whereas mongod's
                // $unset of a.0 nulls that item and a projection excluding a.b removes b from each
                // document in the array.
                if (!document.TryGetValue(parts[i], out child) || !child.IsBsonDocument)
                {
                    return;
                }
                document = child.AsBsonDocument;
            }
            document.Remove(parts[parts.Length - 1]);
        }
    }
}
