using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace RobotStudio.API.Internal
{
   /// <summary>
   /// Version with major.minor.patch, optional prerelease label and build metadata; ordering
   /// ignores metadata and Text.
   /// </summary>
   public class SemanticVersion :
      IComparable<SemanticVersion>,
      IComparable,
      IEquatable<SemanticVersion>
   {
      /// <summary>
      /// Minor and patch are optional, so "2" parses as 2.0.0; unmatched groups become 0 through
      /// GetNum.
      /// </summary>
      static SemanticVersion()
      {
         // Populates SemanticVersion with 0 for any missing numerals, and strings for PreRelease or Metadata
         _regex = new Regex(@"^(?<major>\d+)(\.(?<minor>\d+))?(\.(?<patch>\d+))?(\-(?<prerelease>[0-9A-Za-z\-\.]+))?(\+(?<metadata>[0-9A-Za-z\-\.]+))?$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture);
      }

      private SemanticVersion(string text, int major, int minor, int patch, string prerelease, string metadata)
      {
         Text = text;

         Major = major;
         Minor = minor;
         Patch = patch;

         PreRelease = prerelease;
         BuildMetaData = metadata;

      }

      public int Major { get; }
      public int Minor { get; }
      public int Patch { get; }

      public string PreRelease { get; }
      public string BuildMetaData { get; }

      public string Text { get; }

      private static Regex _regex;

      /// <summary>
      /// Returns null rather than throwing on text the pattern rejects.
      /// </summary>
      public static SemanticVersion Parse(string text)
      {
         Match match = _regex.Match(text);

         if (!match.Success)
            return null;

         try
         {
            return new SemanticVersion
            (
               text,
               GetNum(match.Groups["major"]),
               GetNum(match.Groups["minor"]),
               GetNum(match.Groups["patch"]),
               match.Groups["prerelease"].Value,
               match.Groups["metadata"].Value
            );
         }
         catch (OverflowException)
         {
            return null;
         }
      }

      public static bool TryParse(string text, out SemanticVersion sv)
      {
         sv = Parse(text);
         return sv != null;
      }

      public static SemanticVersion ParseLegacy(string text)
      {
         // Try and parse out the version according to SemVer rules
         SemanticVersion legacy = Parse(text);

         if (legacy != null)
            return legacy;

         string[] items = text.Split('.');

         string version         = string.Join(".", items.Take(3));
         string metadata        = string.Join(".", items.Skip(3));

         Match match = _regex.Match(version);

         // This still fails for non-numeric parts or when the first three parts carry extra text.
         if (!match.Success)
            return null;

         try
         {
            return new SemanticVersion
            (
               text,
               GetNum(match.Groups["major"]),
               GetNum(match.Groups["minor"]),
               GetNum(match.Groups["patch"]),
               "",
               metadata
            );
         }
         catch (OverflowException)
         {
            return null;
         }
      }

      private static int GetNum(Group group)
      {
         if (!group.Success)
            return 0;

         // Throws OverflowException when a digit run exceeds int.MaxValue, although the pattern
         // accepted it; Parse and ParseLegacy then return null.
         return int.Parse(group.Value, System.Globalization.CultureInfo.InvariantCulture);
      }

      /// <summary>
      /// Throws when other is null, and ignores BuildMetaData, so 1.2.3+a and 1.2.3+b compare as
      /// equal.
      /// </summary>
      public int CompareTo(SemanticVersion other)
      {
         int result;

         result = Major.CompareTo(other.Major);
         if (result != 0)
            return result;

         result = Minor.CompareTo(other.Minor);
         if (result != 0)
            return result;

         result = Patch.CompareTo(other.Patch);
         if (result != 0)
            return result;

         // If the major, minor and patch are the same, determine if this is a prerelease
         if (string.IsNullOrEmpty(PreRelease) && string.IsNullOrEmpty(other.PreRelease))
            return 0;      // both are released, and they have the same Major.Minor.Patch
         // A release outranks any prerelease of the same numbers: 1.0.0 > 1.0.0-beta.
         if (string.IsNullOrEmpty(PreRelease) && !string.IsNullOrEmpty(other.PreRelease))
            return 1;      // released vs pre-release - we are greater
         if (!string.IsNullOrEmpty(PreRelease) && string.IsNullOrEmpty(other.PreRelease))
            return -1;     // pre-release vs released - we are less


         // Otherwise, we need to determine the ordering of the prerelease label
         string[] items      = PreRelease.Split('.');
         string[] otherItems = other.PreRelease.Split('.');

         // Like labels will be of the same type and sorted accordingly
         int end = Math.Min(items.Length, otherItems.Length);
         // Dot-separated labels are compared pairwise, for example "alpha.2" < "alpha.10"
         // numerically and "1" < "alpha".
         for (int i = 0; i < end; i++)
         {
            // int.TryParse accepts forms like "-1", so a label item with a leading dash is read as
            // a number here.
            bool isNum       = int.TryParse(items[i], out int item);
            bool isOtherNum  = int.TryParse(otherItems[i], out int otherItem);

            if (isNum && isOtherNum)
            {
               // Simple numeral comparison
               result = item.CompareTo(otherItem);
               if (result != 0)
                  return result;
            }
            else if (isNum)
            {
               return -1; // numeric labels sort before text labels
            }
            else if (isOtherNum)
            {
               return 1; // numeric labels sort before text labels
            }
            else
            {
               // Ordinal comparison of text labels
               result = string.CompareOrdinal(items[i], otherItems[i]);
               if (result != 0) 
                  return result;
            }
         }

         // If the labels are all the same, we need to check if we have run out of labels in one version
         // and continue into the other
         return items.Length.CompareTo(otherItems.Length);
      }

      public int CompareTo(object obj)
      {
         // Throws InvalidCastException for other types, and the call below throws on null.
         return CompareTo((SemanticVersion)obj);
      }

      public Version AsVersion()
      {
         // Drops the prerelease label and metadata.
         return new Version(Major, Minor, Patch);
      }

      public override bool Equals(object obj)
      {
         return Equals(obj as SemanticVersion);
      }

      public bool Equals(SemanticVersion other)
      {
         // Unlike CompareTo, equality includes BuildMetaData, so Equals and == can disagree when
         // only metadata differs.
         return other != null &&
                Major == other.Major &&
                Minor == other.Minor &&
                Patch == other.Patch &&
                PreRelease == other.PreRelease &&
                BuildMetaData == other.BuildMetaData;
      }

      public override int GetHashCode()
      {
         int hashCode = 1690775902;
         hashCode = hashCode * -1521134295 + Major.GetHashCode();
         hashCode = hashCode * -1521134295 + Minor.GetHashCode();
         hashCode = hashCode * -1521134295 + Patch.GetHashCode();
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(PreRelease);
         hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(BuildMetaData);
         return hashCode;
      }

      public static bool operator ==(SemanticVersion lhs, SemanticVersion rhs)
      {
         if (lhs is null && rhs is null)
            return true;

         if (lhs is null || rhs is null)
            return false;

         // Goes through CompareTo, which ignores metadata, so == is looser than Equals.
         return (lhs.CompareTo(rhs) == 0);
      }

      public static bool operator !=(SemanticVersion lhs, SemanticVersion rhs)
      {
         if (!(lhs is null) && rhs is null)
            return true;

         if (rhs is null)
            return false;

         if (lhs is null)
            return true;

         return (lhs.CompareTo(rhs) != 0);
      }

      public override string ToString()
      {
         return Text;
      }

      /// <summary>
      /// Determines if one <see cref="SemanticVersion"/> instance is less than one another
      /// </summary>
      public static bool operator <(SemanticVersion left, SemanticVersion right)
      {
         // Throws NullReferenceException when left is null.
         return left.CompareTo(right) < 0;
      }

      /// <summary>
      /// Determines if one <see cref="SemanticVersion"/> instance is less than or equal to another
      /// </summary>
      public static bool operator <=(SemanticVersion left, SemanticVersion right)
      {
         return left.CompareTo(right) <= 0;
      }

      /// <summary>
      /// Determines if one <see cref="SemanticVersion"/> instance is greater than another
      /// </summary>
      public static bool operator >(SemanticVersion left, SemanticVersion right)
      {
         return left.CompareTo(right) > 0;
      }

      /// <summary>
      /// Determines if one <see cref="SemanticVersion"/> instance is greater than or equal to another
      /// </summary>
      public static bool operator >=(SemanticVersion left, SemanticVersion right)
      {
         return left.CompareTo(right) >= 0;
      }
   }
}
