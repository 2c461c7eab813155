using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Settings
{
  /// <summary>
  /// A JSON settings document addressed by dotted keys: "database.connectionString" is
  /// {"database":{"connectionString":..}}. Bad JSON is reported through the error callback and
  /// leaves the settings empty.
  /// </summary>
  public class DynamicSettings
  {
    private readonly JsonObject _root;
    private readonly Action<string> _onError;

    public DynamicSettings(Action<string> onError) : this(new JsonObject(), onError)
    {
    }

    public DynamicSettings(string json, Action<string> onError) : this(Parse(json, onError), onError)
    {
    }

    private DynamicSettings(JsonObject root, Action<string> onError)
    {
      _root = root;
      _onError = onError;
    }

    private static JsonObject Parse(string json, Action<string> onError)
    {
      try
      {
        return JsonNode.Parse(json) as JsonObject ?? new JsonObject();
      }
      catch (JsonException e)
      {
        onError(e.Message);
        return new JsonObject();
      }
    }

    /// <summary>
    /// Returns the settings with the key set to the value; a null value is kept as null until
    /// RemoveNullValues.
    /// </summary>
    public DynamicSettings Update(string key, string value)
    {
      var root = (JsonObject)_root.DeepClone();
      var parts = key.Split('.');
      var node = root;
      foreach (var part in parts.Take(parts.Length - 1))
      {
        if (!(node[part] is JsonObject child))
        {
          child = new JsonObject();
          node[part] = child;
        }
        node = child;
      }
      node[parts.Last()] = value;
      return new DynamicSettings(root, _onError);
    }

    /// <summary>
    /// The value at the key as text, or null where there is none.
    /// </summary>
    public string GetValue(string key)
    {
      JsonNode node = _root;
      foreach (var part in key.Split('.'))
      {
        node = (node as JsonObject)?[part];
      }
      return node is JsonValue value ? value.ToString() : null;
    }

    /// <summary>
    /// Returns the settings without null values, and without the sections they leave empty.
    /// </summary>
    public DynamicSettings RemoveNullValues()
    {
      var root = (JsonObject)_root.DeepClone();
      RemoveNulls(root);
      return new DynamicSettings(root, _onError);
    }

    private static void RemoveNulls(JsonObject node)
    {
      foreach (var property in node.ToList())
      {
        if (property.Value == null)
        {
          node.Remove(property.Key);
        }
        else if (property.Value is JsonObject child)
        {
          RemoveNulls(child);
          if (child.Count == 0) node.Remove(property.Key);
        }
      }
    }

    public string Serialize()
    {
      return _root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
  }
}
