/*
 * Checks the localization path with the default localizer installed. Resource keys must give their
 * text through the generated resource properties, through localized attributes and through the
 * shared lookup, and no attribute on the data enums and features may still hold a raw key.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Synevan.Localize;
using Xunit;

namespace Synevan.Tests
{
    public class LocalizeTests
    {
        [Fact]
        public void DatKeyReturnsItsTextThroughTheDefaultLocalizer()
        {
            // Localizer.Default is shared static state, so each test sets it itself rather than
            // relying on another test having run first.
            Synevan.Shared.Localizer.Default = new DefaultLocalizer();

            Assert.Equal("Drawing", Synevan.Resources.Dat.Cat_Drawing);
            Assert.Equal("Drawing", new LocalizedCategoryAttribute("Cat_Drawing").Category);
            // A key with no text comes back as the prefix followed by the key: "> " and "No such
            // key" give "> No such key".
            Assert.Equal("> No such key", Synevan.Shared.Localizer.String("No such key", "> "));
        }

        [Fact]
        public void FeaturesAndDataEnumsNameNoKeyThatTheResourcesLack()
        {
            Synevan.Shared.Localizer.Default = new DefaultLocalizer();
            Type[] all;
            // GetTypes throws when some types fail to load, but the exception still carries the
            // loaded types, with nulls in place of the rest.
            try { all = typeof(Synevan.Data.Load).Assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { all = e.Types.Where(t => t != null).ToArray(); }
            var types = all.Where(t => t.Namespace == "Synevan.Data" && (t.IsEnum || typeof(Synevan.Shapes.SynevanFeature).IsAssignableFrom(t)));
            var members = types.SelectMany(t => t.GetMembers(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly).Cast<MemberInfo>().Concat(new[] { t }));
            var texts = members.SelectMany(m => m.GetCustomAttributes(true).Select(a => (a as DisplayNameAttribute)?.DisplayName ?? (a as CategoryAttribute)?.Category ?? (a as DescriptionAttribute)?.Description));
            // A text that still starts with a key prefix such as Nme_ names a key the resources
            // lack; joining them with "|" makes a failure list every one.
            Assert.Equal("", string.Join("|", texts.Where(text => text != null && Regex.IsMatch(text, "^(Nme|Cat|Enm|Des)_"))));
        }
    }
}
