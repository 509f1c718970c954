/*
 * Extension that turns an enum value into the text of its DescriptionAttribute, as used by
 * AppCtrlLogInfo.Reason. It walks the enum's values as ints, finds the one equal to the argument
 * and reads that member's attribute, so ACTION.BLOCK_EXECUTION gives "Block application". With no
 * attribute, or for a non-enum IConvertible such as 5, it returns ToString().
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;

namespace SOLRAZO.Platform.ProcMgmt
{
    internal static class EnumOperation
    {
        public static string GetDescription<T>(this T e) where T : IConvertible
        {
            if (e is Enum)
            {
                Type type = e.GetType();
                Array values = System.Enum.GetValues(type);

                foreach (int val in values)
                {
                    if (val == e.ToInt32(CultureInfo.InvariantCulture))
                    {
                        var memInfo = type.GetMember(type.GetEnumName(val));
                        var descriptionAttribute = memInfo[0]
                            .GetCustomAttributes(typeof(DescriptionAttribute), false)
                            .FirstOrDefault() as DescriptionAttribute;

                        if (descriptionAttribute != null)
                        {
                            return descriptionAttribute.Description;
                        }
                    }
                }
            }

            return e.ToString();
        }
    }
}
