/*
 * Splits a package file or folder name such as "my-pkg-2.1.0" into a name and a SemanticVersion,
 * then orders and compares such identities. Parse is the only way to build one, and it keeps the
 * original text as FullName. Sorting orders by name in natural, case-insensitive order, then by
 * version.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using RobotStudio.API.Internal;

namespace RobotStudio.API.Internal.ExtensionManagement
{
   public class DistributionPackageIdentity : 
      IComparable<DistributionPackageIdentity>, 
      IComparable,
      IEquatable<DistributionPackageIdentity>
   {

      public string FullName { get; }
      public string Name     { get; }
      public SemanticVersion Version  { get; }
      
      
      #region Constructors

      private DistributionPackageIdentity(string name, SemanticVersion semVer, string fullName)
      {
         Name     = name;
         Version  = semVer;
         FullName = fullName;
      }

      #endregion

      #region Factory Methods

      /// <summary>
      /// Tries each "-digit" match from left to right, and the first split whose tail ParseLegacy
      /// accepts wins. For "my-pkg-2-1.0.0" the split at "-2" gives name "my-pkg" and version 2
      /// with pre-release "1.0.0". Returns null when no split parses.
      /// </summary>
      public static DistributionPackageIdentity Parse(string text)
      {
         MatchCollection dashNumberMatches = Regex.Matches(text, "\\-\\d", RegexOptions.CultureInvariant);

         foreach (Match dashNumberMatch in dashNumberMatches)
         {
            if (dashNumberMatch.Success)
            {
               int matchIndex = dashNumberMatch.Index;

               // A match at index 0 would leave an empty name, so it is skipped.
               if (matchIndex != 0)
               {
                  string   name       = text.Substring(0, matchIndex);
                  string   potVersion = text.Substring(matchIndex + 1);

                  SemanticVersion semVer = SemanticVersion.ParseLegacy(potVersion);

                  if (semVer != null)
                  {
                     return new DistributionPackageIdentity(name, semVer, text);
                  }
               }
            }
         }

         return null;
      }

      #endregion

      #region Comparable


      public int CompareTo(object obj)
      {
         // The cast throws for non-identity objects.
         return CompareTo((DistributionPackageIdentity)obj);
      }


      public int CompareTo(DistributionPackageIdentity other)
      {
         // Names that differ only in case compare as 0 here, while Equals treats them as
         // different.
         int nameComp = NaturalOrderSorter.Compare(Name, other.Name, true);

         if (nameComp != 0)
            return nameComp;

         return Version.CompareTo(other.Version);
      }

      public override bool Equals(object obj)
      {
         return Equals(obj as DistributionPackageIdentity);
      }

      public bool Equals(DistributionPackageIdentity other)
      {
         return other          != null && 
                Name           == other.Name && 
                EqualityComparer<SemanticVersion>.Default.Equals(Version, other.Version);
      }

      /// <summary>
      /// Hashes the same two fields that Equals checks, so equal identities hash alike.
      /// </summary>
      public override int GetHashCode()
      {
         int hashCode = 2112831277;
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Name);
         hashCode = hashCode * -1521134295 + EqualityComparer<SemanticVersion>.Default.GetHashCode(Version);

         return hashCode;
      }

      #endregion

   }

}
