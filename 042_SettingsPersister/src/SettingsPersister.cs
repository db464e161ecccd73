/*
 * Keeps settings in an in-memory XML document under a root element named settings, loaded from the
 * file if it exists or built fresh, and written to that file only when Save is called. A sequence
 * of keys names a chain of nested elements. SetValue walks or creates that chain, while GetValue
 * turns it into an XPath query and converts the text it finds.
 */
using System.Collections.Generic;

namespace SettingsPersister
{
  public class SettingsPersister : ISettingsPersister
  {
    private string fileName;

    private System.Xml.XmlDocument document;

    private const string ROOT_NODE_NAME = "settings";

    public SettingsPersister (string fileName)
    {
      this.fileName = fileName;
      this.document = new System.Xml.XmlDocument ();
      // With no resolver, external resources referenced by the file are not fetched while it
      // loads.
      this.document.XmlResolver = null;

      if (System.IO.File.Exists (fileName)) {
        document.Load (fileName);
      } else {
        var decl = document.CreateXmlDeclaration ("1.0", "utf-8", null);
        var root = document.CreateElement (ROOT_NODE_NAME);
        document.InsertBefore (decl, document.DocumentElement);
        document.AppendChild (root);
      }
    }

    public void Save ()
    {
      if (document == null) {
        throw new System.Exception ("document is null");
      }

      document.Save (this.fileName);
    }

    public T GetValue<T> (IEnumerable<string> keys, T defaultValue = default (T))
    {
      if (document == null) {
        throw new System.Exception ("document is null");
      }

      var navigator = document.CreateNavigator ();
      var xpath = "/" + ROOT_NODE_NAME;

      foreach (var key in keys) {
        // Keys are joined unescaped, so { "window", "width" } gives /settings/window/width; with
        // no keys the root itself is selected.
        xpath += "/" + key;
      }

      var node = navigator.SelectSingleNode (xpath);

      if (node == null) {
        return defaultValue;
      }

      // For an element, the navigator's Value is its concatenated descendant text, which
      // ChangeType converts to T.
      return (T)System.Convert.ChangeType (node.Value, typeof(T));
    }

    public void SetValue<T> (IEnumerable<string> keys, T newValue)
    {
      if (document == null) {
        throw new System.Exception ("document is null");
      }

      var parent = document.DocumentElement;

      foreach (var key in keys) {
        System.Xml.XmlElement node = null;

        foreach (System.Xml.XmlNode child in parent.ChildNodes) {
          // Only the first child element with a matching name is reused, so setting the same path
          // again overwrites it instead of adding a sibling.
          if (child is System.Xml.XmlElement && child.Name == key) {
            node = (System.Xml.XmlElement)child;
            break;
          }
        }

        if (node == null) {
          var child = document.CreateElement (key);
          parent.AppendChild (child);
          parent = child;
        } else {
          parent = node;
        }
      }

      parent.InnerText = newValue.ToString ();
    }
  }
}
