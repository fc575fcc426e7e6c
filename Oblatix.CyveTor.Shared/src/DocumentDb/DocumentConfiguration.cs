using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Oblatix.CyveTor.Shared.DocumentDb;

public static class DocumentConfiguration
{
    /// <summary>
    /// A configuration with the type name as document type, one document per type (its id is the
    /// document type) and the whole object serialised as JSON content.
    /// </summary>
    public static DocumentConfiguration<T> Create<T>() where T : class => new();
}

/// <summary>
/// How objects of one type are stored as documents: which members give the id, key, index, owner,
/// timestamp and update time columns, and which members stay out of the JSON content.
/// </summary>
public class DocumentConfiguration<T> where T : class
{
    private readonly HashSet<string> _notSerialized = new(StringComparer.Ordinal);
    private Func<T, string?>? _getContent;
    private Action<T, string>? _setContent;
    private JsonSerializerSettings? _serializerSettings;

    public string DocumentType { get; private set; } = typeof(T).Name;

    internal Func<T, string?>? GetId { get; private set; }

    /// <summary>
    /// Set for an id member that can take a generated number: ids that are 0 are then drawn from
    /// the document type's sequence on create.
    /// </summary>
    internal Action<T, long>? SetGeneratedId { get; private set; }

    internal bool UseSequence { get; private set; } = true;

    internal Func<T, string?>? GetKey { get; private set; }

    internal Func<T, string?>? GetIndex { get; private set; }

    internal Func<T, string?>? GetOwner { get; private set; }

    internal Func<T, string?>? GetTimestamp { get; private set; }

    internal Func<string, string>? NextTimestamp { get; private set; }

    internal Func<T, DateTime>? GetUpdatedUtcTime { get; private set; }

    internal Func<T, DocumentMetadata, T>? UpdateDocumentMetadata { get; private set; }

    public DocumentConfiguration<T> SetDocumentType(string documentType)
    {
        DocumentType = documentType;
        return this;
    }

    /// <summary>
    /// The id is the member's value; a numeric member that is 0 on create gets the next value of
    /// the document type's sequence (unless DisableSequence). With serialize false the member is
    /// left out of the content.
    /// </summary>
    public DocumentConfiguration<T> SetId<TValue>(Expression<Func<T, TValue>> member, bool serialize = true)
    {
        var get = member.Compile();
        GetId = e => Format(get(e));
        var property = GetProperty(member);
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        if (type == typeof(int) || type == typeof(long))
        {
            SetGeneratedId = (e, value) =>
            {
                if (Convert.ToInt64(property.GetValue(e), CultureInfo.InvariantCulture) == 0)
                    property.SetValue(e, Convert.ChangeType(value, type, CultureInfo.InvariantCulture));
            };
        }
        if (!serialize)
            _notSerialized.Add(property.Name);
        return this;
    }

    public DocumentConfiguration<T> SetComputedId(Func<T, string?> getId)
    {
        GetId = getId;
        SetGeneratedId = null;
        return this;
    }

    /// <summary>
    /// Ids are taken as they are, never drawn from a sequence.
    /// </summary>
    public DocumentConfiguration<T> DisableSequence()
    {
        UseSequence = false;
        return this;
    }

    public DocumentConfiguration<T> SetKey<TValue>(Expression<Func<T, TValue>> member, bool serialize = true)
    {
        GetKey = FromMember(member, serialize);
        return this;
    }

    public DocumentConfiguration<T> SetComputedKey(Func<T, string?> getKey)
    {
        GetKey = getKey;
        return this;
    }

    public DocumentConfiguration<T> SetIndex<TValue>(Expression<Func<T, TValue>> member, bool serialize = true)
    {
        GetIndex = FromMember(member, serialize);
        return this;
    }

    public DocumentConfiguration<T> SetComputedIndex(Func<T, string?> getIndex)
    {
        GetIndex = getIndex;
        return this;
    }

    public DocumentConfiguration<T> SetOwner<TValue>(Expression<Func<T, TValue>> member, bool serialize = true)
    {
        GetOwner = FromMember(member, serialize);
        return this;
    }

    public DocumentConfiguration<T> SetComputedOwner(Func<T, string?> getOwner)
    {
        GetOwner = getOwner;
        return this;
    }

    /// <summary>
    /// The object's timestamp, checked on update (optimistic concurrency: an update whose
    /// timestamp is not the stored one is refused), and how the next one is made from it.
    /// </summary>
    public DocumentConfiguration<T> SetComputedTimestamp<TValue>(Func<T, TValue> getTimestamp, Func<string, string> nextTimestamp)
    {
        GetTimestamp = e => Format(getTimestamp(e));
        NextTimestamp = nextTimestamp;
        return this;
    }

    /// <summary>
    /// The update time stored with the document is the member's value (the current time when it
    /// is unset).
    /// </summary>
    public DocumentConfiguration<T> SetUpdatedUtcTime(Expression<Func<T, DateTime>> member, bool serialize = true)
    {
        GetUpdatedUtcTime = member.Compile();
        if (!serialize)
            _notSerialized.Add(GetProperty(member).Name);
        return this;
    }

    /// <summary>
    /// The content is the member's text instead of the object's JSON.
    /// </summary>
    public DocumentConfiguration<T> SetContent(Expression<Func<T, string>> member)
    {
        var property = GetProperty(member);
        var get = member.Compile();
        _getContent = e => get(e);
        _setContent = (e, content) => property.SetValue(e, content);
        return this;
    }

    public DocumentConfiguration<T> DoNotSerialize<TValue>(Expression<Func<T, TValue>> member)
    {
        _notSerialized.Add(GetProperty(member).Name);
        _serializerSettings = null;
        return this;
    }

    /// <summary>
    /// Called on each loaded object with its stored metadata, to restore the members that are not
    /// in the content.
    /// </summary>
    public DocumentConfiguration<T> SetUpdateDocumentMetadata(Func<T, DocumentMetadata, T> updateDocumentMetadata)
    {
        UpdateDocumentMetadata = updateDocumentMetadata;
        return this;
    }

    internal string Serialize(T entity)
    {
        if (_getContent != null)
            return _getContent(entity) ?? "";
        return JsonConvert.SerializeObject(entity, SerializerSettings);
    }

    internal T Load(string content, DocumentMetadata metadata)
    {
        T entity;
        if (_setContent != null)
        {
            entity = JsonConvert.DeserializeObject<T>("{}", SerializerSettings)!;
            _setContent(entity, content);
        }
        else
        {
            entity = JsonConvert.DeserializeObject<T>(content, SerializerSettings)
                     ?? throw new InvalidOperationException($"Document {DocumentType}/{metadata.Id} has no content");
        }
        return UpdateDocumentMetadata != null ? UpdateDocumentMetadata(entity, metadata) : entity;
    }

    private JsonSerializerSettings SerializerSettings => _serializerSettings ??= new JsonSerializerSettings
    {
        ContractResolver = new SkipMembersContractResolver(_notSerialized.ToHashSet()),
        DateTimeZoneHandling = DateTimeZoneHandling.Utc,
    };

    private Func<T, string?> FromMember<TValue>(Expression<Func<T, TValue>> member, bool serialize)
    {
        var get = member.Compile();
        if (!serialize)
        {
            _notSerialized.Add(GetProperty(member).Name);
            _serializerSettings = null;
        }
        return e => Format(get(e));
    }

    private static string? Format(object? value) => value switch
    {
        null => null,
        string text => text,
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString()
    };

    private static PropertyInfo GetProperty(LambdaExpression member)
    {
        var body = member.Body is UnaryExpression { NodeType: ExpressionType.Convert } convert ? convert.Operand : member.Body;
        if (body is MemberExpression { Member: PropertyInfo property })
            return property;
        throw new ArgumentException($"Expected a property of {typeof(T).Name}: {member}");
    }

    private sealed class SkipMembersContractResolver(HashSet<string> skipped) : DefaultContractResolver
    {
        protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
        {
            var property = base.CreateProperty(member, memberSerialization);
            if (member.DeclaringType != null && member.DeclaringType.IsAssignableFrom(typeof(T)) && skipped.Contains(member.Name))
                property.Ignored = true;
            return property;
        }
    }
}
