/*
 * Describes a raw Telldus event source whose settings all live as strings in the inherited
 * parameter store: separators for splitting the raw text, the key whose value is read, the raw
 * string itself, and a list of key-value pairs that must match. That list is flattened into one
 * string with the delimiters from TelldusDataSource on write and split back on read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace WelreRel.Common.Entities.DataSources.EventDriven {
  public sealed class TelldusRawEventDataSource : TelldusDataSource {
    public const string DATASOURCE_PARAMETER_NAME__KEY_VALUE_SET_SEPARATOR_CHAR = "KeyValueSetSeparator";
    public const string DATASOURCE_PARAMETER_NAME__KEY_VALUE_SEPARATOR_CHAR = "KeyValueSeparator";
    public const string DATASOURCE_PARAMETER_NAME__REQUIRED_TO_MATCH_LIST = "ReqToMatchList";
    public const string DATASOURCE_PARAMETER_NAME__VALUE_KEY_NAME = "ValueKeyName";
    public const string DATASOURCE_PARAMETER_NAME__RAW_STRING = "RawString";

    /// <summary>
    /// Falls back to ";" between key-value sets, and KeyValueSeparator to ":" between key and
    /// value, when nothing is stored.
    /// </summary>
    public string KeyValueSetSeparator {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__KEY_VALUE_SET_SEPARATOR_CHAR, ";");
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__KEY_VALUE_SET_SEPARATOR_CHAR, value);
      }

    }
    public string KeyValueSeparator {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__KEY_VALUE_SEPARATOR_CHAR, ":");
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__KEY_VALUE_SEPARATOR_CHAR, value);
      }

    }
    public string ValueKeyName {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_KEY_NAME, null);
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__VALUE_KEY_NAME, value);
      }
    }
    public string RawString {
      get {
        return InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__RAW_STRING, null);
      }
      set {
        InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__RAW_STRING, value);
      }
    }
    /// <summary>
    /// Each read parses a fresh list, so changes to the returned list are lost unless it is
    /// assigned back. Assigning null or an empty list clears the stored parameter.
    /// </summary>
    public List<KeyValuePair<string, string>> RequiredToMatch {
      get {
        string serializedVal = InternalParamStore.GetStringParamValue(DATASOURCE_PARAMETER_NAME__REQUIRED_TO_MATCH_LIST, null);
        if (String.IsNullOrEmpty(serializedVal))
          return new List<KeyValuePair<string, string>>(0);
        return GetKeyValuePairList(serializedVal);
      }
      set {
        if (value == null || value.Count == 0)
          InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__REQUIRED_TO_MATCH_LIST, null);
        else
          InternalParamStore.SetStringParamValue(DATASOURCE_PARAMETER_NAME__REQUIRED_TO_MATCH_LIST, GetKeyValuePairString(value));
      }
    }

    /// <summary>
    /// Joins pairs with the set delimiter and each key to its value with the key-value delimiter,
    /// writing null values as the null marker. For example, [("a","1"),("b",null)] becomes
    /// a|][|1|##|b|][|&lt;NULL&gt;.
    /// </summary>
    private string GetKeyValuePairString(List<KeyValuePair<string, string>> l) {
      StringBuilder sb = new StringBuilder(l.Count * 20);
      foreach (var item in l) {
        if (sb.Length > 0)
          sb.Append(PARAMETER__KEY_VALUE_SET_DELIMITER);

        sb.Append(item.Key);
        sb.Append(PARAMETER__KEY_VALUE_DELIMITER);
        if (item.Value == null)
          sb.Append(PARAMETER__NULL_VALUE_DEFINITION);
        else
          sb.Append(item.Value);
      }
      return sb.ToString();
    }

    private List<KeyValuePair<string, string>> GetKeyValuePairList(string s) {
      if (String.IsNullOrEmpty(s))
        return new List<KeyValuePair<string, string>>(0);

      string[] pairs = s.Split(STRING_KEY_VALUE_SET_SPLIT, StringSplitOptions.RemoveEmptyEntries);
      List<KeyValuePair<string, string>> result = new List<KeyValuePair<string, string>>(pairs.Length);
      foreach (var item in pairs) {
        // Empty parts are dropped. An empty value leaves one part, so the key gets the null marker
        // text rather than null. An empty key makes the value the key. A value containing the
        // delimiter yields three parts, and that entry is skipped.
        var keyAndValue = item.Split(STRING_KEY_VALUE_SPLIT, StringSplitOptions.RemoveEmptyEntries);
        switch (keyAndValue.Length) {
          case 1: {
              result.Add(new KeyValuePair<string, string>(keyAndValue[0], PARAMETER__NULL_VALUE_DEFINITION));
              break;
            }
          case 2: {
              result.Add(new KeyValuePair<string, string>(keyAndValue[0], keyAndValue[1]));
              break;
            }
          //Do nothing if there are not 1 or 2
        }
      }
      return result;
    }
  }
}
