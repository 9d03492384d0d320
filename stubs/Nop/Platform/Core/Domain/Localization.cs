// Stand-in for nopCommerce (Nop.Core.Domain.Localization): written from the plugin's calls, not nopCommerce's code.
namespace Nop.Core.Domain.Localization;

/// <summary>
/// A language
/// </summary>
public class Language : BaseEntity
{
    public string Name { get; set; }

    public string LanguageCulture { get; set; }

    public bool Published { get; set; }

    public int DisplayOrder { get; set; }
}

/// <summary>
/// A localized text resource of a language
/// </summary>
public class LocaleStringResource : BaseEntity
{
    public int LanguageId { get; set; }

    public string ResourceName { get; set; }

    public string ResourceValue { get; set; }
}

/// <summary>
/// A localized value of an entity's property (LocaleKeyGroup = entity type name, LocaleKey = property name)
/// </summary>
public class LocalizedProperty : BaseEntity
{
    public int EntityId { get; set; }

    public int LanguageId { get; set; }

    public string LocaleKeyGroup { get; set; }

    public string LocaleKey { get; set; }

    public string LocaleValue { get; set; }
}
