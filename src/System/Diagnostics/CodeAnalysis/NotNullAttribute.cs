/*
 * Declares a parameterless attribute named NotNullAttribute.
 */
namespace System.Diagnostics.CodeAnalysis
{
    public class NotNullAttribute : Attribute
    {
        public NotNullAttribute() { }
    }
}
