using System;
using System.Collections;
using System.Collections.Generic;

namespace RobotStudio.API.Internal
{
   /// <summary>
   /// A class which compares strings in natural order, treating runs of digits as numbers.
   /// </summary>
   /// <remarks>
   /// This class implements both the IComparer(T) and the IComparer interfaces. The non-generic version is supplied
   /// to provide compatibility with legacy code.
   /// </remarks>
   public class NaturalOrderSorter : IComparer<string>, IComparer
   {
      
      #region Constructor

      /// <summary>
      /// Passing true sorts descending; both Compare overloads swap their arguments instead of
      /// negating the result.
      /// </summary>
      public NaturalOrderSorter(bool reverse)
      {
         _reverse = reverse;
      }

      #endregion
   
      #region Private Fields
      private bool _reverse;
      #endregion

      #region IComparer Implementation

      public int Compare(string x, string y)
      {
         if (!_reverse)
            return NaturalOrderSorter.Compare(x, y, true);
         else
            return NaturalOrderSorter.Compare(y, x, true); // simple order-swapping to achieve reverse sort
      }

      /// <summary>
      /// Non-string items are compared by their ToString text, and a null item is treated like an
      /// empty string, so it sorts last.
      /// </summary>
      public int Compare(object x, object y)
      {
         // just defer to the string version
         if (!_reverse)
            return NaturalOrderSorter.Compare(x?.ToString(), y?.ToString(), true);
         else
            return NaturalOrderSorter.Compare(y?.ToString(), x?.ToString(), true); // simple order-swapping to achieve reverse sort
      }

      #endregion

      #region Public Methods

      /// <summary>
      /// Natural compare sorting of strings. Where both strings hold a run of digits at 
      /// the same position, the runs are compared by numeric value; all other characters 
      /// are compared one by one. Null or empty strings sort after all others.
      /// </summary>
      /// <param name="lhs">The left hand side argument to the comparison.</param>
      /// <param name="rhs">The right hand side argument to the comparison.</param>
      /// <param name="caseInsensitive">Whether the comparison ignores case.</param>
      /// <returns>An expression indicating the difference between lhs and rhs.</returns>
      public static int Compare(string lhs, string rhs, bool caseInsensitive = true)
      {
         // This could be done syntactically, but we don't think readibility would 
         // be improved since these null tests are exactly what would be written
         if (!(String.IsNullOrEmpty(lhs)) && (String.IsNullOrEmpty(rhs)))
            return -1;

         // Null or empty sorts after any non-empty string, so empty names gather at the end of an
         // ascending sort.
         if ((String.IsNullOrEmpty(lhs)) && !(String.IsNullOrEmpty(rhs)))
            return 1;

         if ((String.IsNullOrEmpty(lhs)) && (String.IsNullOrEmpty(rhs)))
            return 0;

         // Lowering both strings once up front keeps the per-character comparison below ordinal.
         if (caseInsensitive == true)
         {
            lhs = lhs.ToLowerInvariant();
            rhs = rhs.ToLowerInvariant();
         }

         int length_lhs = lhs.Length;
         int length_rhs = rhs.Length;

         int index_lhs = 0;
         int index_rhs = 0;

         // The loop only advances both indexes together, so leftover text on either side is
         // settled after the loop.
         while (index_lhs < length_lhs && index_rhs < length_rhs)
         {
            bool leftIsDigit  = Char.IsDigit(lhs[index_lhs]);
            bool rightIsDigit = Char.IsDigit(rhs[index_rhs]);

            if (leftIsDigit && rightIsDigit)
            {
               // Up to first non-digit or the end of the string.
               string leftDigits = "";
               // Leading zeros are kept, so "007" is longer than "7" and sorts after it even
               // though the values are equal.
               while (index_lhs < length_lhs && Char.IsDigit(lhs[index_lhs]))
                  leftDigits += lhs[index_lhs++];

               // Up to first non-digit or the end of the string.
               string rightDigits = "";
               while (index_rhs < length_rhs && Char.IsDigit(rhs[index_rhs]))
                  rightDigits += rhs[index_rhs++];

               // Comparing length first and then the digit text orders runs by value with no
               // integer parse and so no overflow: "9" < "10" because 1 < 2, and "12" < "13" by
               // character order.
               int result = leftDigits.Length.CompareTo(rightDigits.Length);
               if (result == 0)
                  result = leftDigits.CompareTo(rightDigits);

               if (result != 0)
                  return result;
            }
            else
            {
               int result = lhs[index_lhs].CompareTo(rhs[index_rhs]);
               if (result == 0)
               {
                  index_lhs++;
                  index_rhs++;
               }
               else
                  return result;
            }
         }

         // When one string is a prefix of the other, the longer one sorts later, so "file" <
         // "file2".
         if (index_lhs < length_lhs)
            return 1;
         if (index_rhs < length_rhs)
            return -1;

         return 0;
      }

      #endregion

   }
}
