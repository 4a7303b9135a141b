/*
 * Extension helpers for bit tests on bytes and ushorts, front-padding byte arrays to a length,
 * trimming a list's trailing items while reversing it, and reading enum Description attributes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;

namespace Melmebex.BankProcessing.Selnevel
{
    internal static class Extensions
        {
            internal static bool GetBit(this byte b, int bitNumber) {
                return (b & (1 << bitNumber)) != 0;
            }

            /// <summary>
            /// Returns b with the given bit set and all other bits unchanged; clearing before
            /// setting gives the same result as a plain OR.
            /// </summary>
            internal static byte SetBit(this byte b, byte bitIndex) {
                return (byte)((b & ~(1 << bitIndex)) | (1 << bitIndex));
            }

            internal static bool GetBit(this ushort value, int bitNumber) {
                return (value & (1 << bitNumber)) != 0;
            }

            /// <summary>
            /// Padding is inserted at the front: [0x01, 0x02] with pad 0x00 and maxLength 4 becomes
            /// [0x00, 0x00, 0x01, 0x02]. An array already at or above maxLength is returned as is.
            /// </summary>
            internal static byte[] AppendDummyBytes(this byte[] bytes, byte byteToAppend, int maxLength) {
                if (bytes.Length >= maxLength)
                {
                    return bytes;
                }

                var count = maxLength - bytes.Length;
                var resultList = bytes.ToList();
                for (var i = 0; i < count; i++)
                {
                    resultList.Insert(0, byteToAppend);
                }

                return resultList.ToArray();
            }

            /// <summary>
            /// Reverses the list in place, then drops leading trimItem entries, so trailing matches
            /// of the original order go: [1, 2, 0, 0] with trim 0 becomes [2, 1].
            /// </summary>
            internal static List<T> ReverseWithTrimEnd<T>(this List<T> list, T trimItem) {
                if (list == null) {
                    return null;
                }
                if (!list.Any()) {
                    return list;
                }
                list.Reverse();
                // The i--, i++ pair keeps i at 0, so each pass checks the new first element after
                // a removal; the loop ends at the first non-matching item or when the list is
                // empty.
                for (var i = 0; i < list.Count; i--, i++) {
                    if (list[i].Equals(trimItem)) {
                        list.RemoveAt(i);
                    } else {
                        break;
                    }
                }
                return list;
            }

            /// <summary>
            /// Falls back to the member's name when its enum field has no DescriptionAttribute.
            /// </summary>
            internal static string GetDescription(this Enum value)
            {
                var attr = value.GetType()
                    .GetField(value.ToString())
                    .GetCustomAttributes(typeof(DescriptionAttribute), false) as DescriptionAttribute[];

                return attr != null && attr.Any() 
                    ? attr.First().Description 
                    : value.ToString();
            }
        }
    }
