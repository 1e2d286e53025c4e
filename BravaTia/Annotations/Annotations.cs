using System;

namespace BravaTia.Annotations {
  /// <summary>
  /// Indicates that the marked method builds a string from a format pattern and arguments.
  /// </summary>
  [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
  public sealed class StringFormatMethodAttribute : Attribute {
    /// <param name="formatParameterName">
    /// Specifies which parameter of an annotated method should be treated as format-string
    /// </param>
    public StringFormatMethodAttribute(string formatParameterName) {

      // Stored as given, with no check that the name matches a parameter of the marked method.
      FormatParameterName = formatParameterName;
    }

    /// <summary>
    /// The private setter fixes the name at construction. Inherited = true lets overrides carry it.
    /// </summary>
    public string FormatParameterName { get; private set; }

    } // class
  
  /// <summary>
  /// Indicates that the marked parameter takes the name of a parameter of the invoking method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
  public sealed class InvokerParameterNameAttribute : Attribute {

    public InvokerParameterNameAttribute() {
    }
  }
  
  /// <summary>
  /// Indicates whether the marked element requires localization.
  /// </summary>
  [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
  public sealed class LocalizationRequiredAttribute : Attribute {
    /// <param name="required">
    /// Specifies whether localization is required
    /// </param>
    public LocalizationRequiredAttribute(bool required) {

      Required = required;
    }

    /// <summary>
    /// The parameterless form chains to true, so a bare [LocalizationRequired] means localization
    /// is required.
    /// </summary>
    public LocalizationRequiredAttribute()
      : this(true) {
    }

    /// <summary>
    /// Fixed at construction through the private setter.
    /// </summary>
    public bool Required { get; private set; }
  }

  
  /// <summary>
  /// Indicates that an attribute marked with this attribute may only be applied to types derived from the given base type
  /// </summary>
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
  [BaseTypeRequired(typeof(Attribute))]
  public sealed class BaseTypeRequiredAttribute : Attribute {
    /// <param name="baseType">
    /// Specifies the required base type
    /// </param>
    public BaseTypeRequiredAttribute([NotNull] Type baseType) {
      // The class marks itself with BaseTypeRequired(typeof(Attribute)), so it is meant only for
      // attribute types. The argument is stored without a null check despite the NotNull mark.
      BaseType = baseType;
    }

    [NotNull]
    public Type BaseType { get; private set; }
  }

  
  /// <summary>
  /// Indicates that the marked parameter is handled completely during the call of the method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
  public sealed class InstantHandleAttribute : Attribute
  {
    public InstantHandleAttribute()
    {
    }
  }

  /// <summary>
  /// Indicates that the marked method has no side effects.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method, Inherited = true)]
  public sealed class PureAttribute : Attribute
  {
  }
  
  /// <summary>
  /// AllowMultiple lets one assembly declare several area master location formats side by side.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaMasterLocationFormatAttribute : Attribute
  {
    /// <summary>
    /// The format argument is not stored, so reflection finds only the attribute's presence and
    /// never the pattern.
    /// </summary>
    public AspMvcAreaMasterLocationFormatAttribute(string format)
    {
    }
  }

  /// <summary>
  /// AllowMultiple lets one assembly declare several area partial view location formats.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaPartialViewLocationFormatAttribute(string format)
    {
    }
  }
  /// <summary>
  /// AllowMultiple lets one assembly declare several area view location formats.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcAreaViewLocationFormatAttribute : Attribute
  {
    public AspMvcAreaViewLocationFormatAttribute(string format)
    {
    }
  }

  /// <summary>
  /// AllowMultiple lets one assembly list several master location formats.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcMasterLocationFormatAttribute : Attribute
  {
    public AspMvcMasterLocationFormatAttribute(string format)
    {
    }
  }

  /// <summary>
  /// AllowMultiple lets one assembly list several partial view location formats.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcPartialViewLocationFormatAttribute : Attribute
  {
    public AspMvcPartialViewLocationFormatAttribute(string format)
    {
    }
  }

  /// <summary>
  /// AllowMultiple lets one assembly list several view location formats.
  /// </summary>
  [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
  public sealed class AspMvcViewLocationFormatAttribute : Attribute
  {
    public AspMvcViewLocationFormatAttribute(string format)
    {
    }
  }

  /// <summary>
  /// ASP.NET MVC attribute. Allows specify value of Master property in markup
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcMasterAttribute : Attribute
  {
  }

  /// <summary>
  /// ASP.NET MVC attribute. Allows specify value of Model property in markup
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcModelTypeAttribute : Attribute
  {
  }

  /// <summary>
  /// ASP.NET MVC attribute. Indicates that the marked element is an MVC partial view.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute { }

  /// <summary>
  /// ASP.NET MVC attribute. Allows disabling all inspections for MVC views within a class or a method.
  /// </summary>
  [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
  public sealed class AspMvcSupressViewErrorAttribute : Attribute { }

  /// <summary>
  /// ASP.NET MVC attribute. Indicates that the marked parameter is an MVC display template.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcDisplayTemplateAttribute : Attribute { }

  /// <summary>
  /// ASP.NET MVC attribute. Indicates that the marked parameter is an MVC editor template.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcEditorTemplateAttribute : Attribute { }

  /// <summary>
  /// ASP.NET MVC attribute. Indicates that the marked parameter is an MVC template.
  /// </summary>
  [AttributeUsage(AttributeTargets.Parameter)]
  public sealed class AspMvcTemplateAttribute : Attribute { }

  /// <summary>
  /// ASP.NET MVC attribute. Indicates that the marked element is an MVC view.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
  public sealed class AspMvcViewAttribute : PathReferenceAttribute { }

  /// <summary>
  /// ASP.NET MVC attribute. Indicates that the marked property or parameter is an MVC action selector.
  /// </summary>
  [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
  public sealed class AspMvcActionSelectorAttribute : Attribute { }

  /// <summary>
  /// Inherited = true carries the mark to overrides. AllowMultiple is left at its default of false,
  /// so one use per element.
  /// </summary>
  [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
  public sealed class RazorSectionAttribute : Attribute { }
}
