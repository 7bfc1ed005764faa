/*
 * Returns the EnumMember attribute text of an enum value, or its ToString name when the value has
 * no such attribute or no matching member.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Get.Front.Plugins.EGift.Exceptions
{
    public static class EnumExtensions
    {
        public static string GetEnumMemberValue(this Enum enumValue)
        {
            var memberInfo = enumValue.GetType().GetMember(enumValue.ToString());
            // An undefined numeric value, such as (CertificateType)7, gives "7" from ToString and
            // finds no member, so that text is returned.
            if (memberInfo.Length == 0)
            {
                return enumValue.ToString();
            }

            var enumMemberAttribute = memberInfo[0].GetCustomAttribute<EnumMemberAttribute>();
            return enumMemberAttribute?.Value ?? enumValue.ToString();
        }
    }
}
