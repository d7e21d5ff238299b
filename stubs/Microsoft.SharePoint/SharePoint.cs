// Stand-in for SharePoint's server object model (Microsoft.SharePoint), the host program that can't be had here:
// only the members this project and its example site call. Webs, lists, fields and items live in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace Microsoft.SharePoint
{
    public enum SPAddFieldOptions
    {
        Default
    }

    public class SPException : Exception
    {
        public SPException(string message) : base(message) { }
    }

    public class SPField
    {
        private readonly Dictionary<string, object> customProperties = new Dictionary<string, object>();

        public SPField(SPFieldCollection fields, string fieldName) : this(fields, fieldName, fieldName) { }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            Title = displayName;
            InternalName = displayName;
        }

        public string Title { get; set; }

        public string InternalName { get; private set; }

        public string DisplaySize { get; set; }

        public object GetCustomProperty(string propertyName)
        {
            object value;
            return customProperties.TryGetValue(propertyName, out value) ? value : null;
        }

        public void SetCustomProperty(string propertyName, object propertyValue)
        {
            customProperties[propertyName] = propertyValue;
        }

        /// <summary>The field lives in memory: nothing to write.</summary>
        public virtual void Update() { }

        public virtual void OnAdded(SPAddFieldOptions op) { }

        public virtual string GetValidatedString(object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        public virtual BaseFieldControl FieldRenderingControl
        {
            get { return null; }
        }
    }

    public class SPFieldMultiLineText : SPField
    {
        public SPFieldMultiLineText(SPFieldCollection fields, string fieldName) : base(fields, fieldName) { }

        public SPFieldMultiLineText(SPFieldCollection fields, string typeName, string displayName) : base(fields, typeName, displayName) { }
    }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        private readonly List<SPField> fields = new List<SPField>();

        public string Add(SPField field)
        {
            fields.Add(field);
            field.OnAdded(SPAddFieldOptions.Default);
            return field.InternalName;
        }

        public SPField GetFieldByInternalName(string internalName)
        {
            return fields.Find(field => field.InternalName == internalName);
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            return fields.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPWeb
    {
        public Guid ID { get; } = Guid.NewGuid();

        public SPFieldCollection Fields { get; } = new SPFieldCollection();
    }

    public class SPList
    {
        private readonly Dictionary<int, SPListItem> items = new Dictionary<int, SPListItem>();

        public Guid ID { get; } = Guid.NewGuid();

        public SPFieldCollection Fields { get; } = new SPFieldCollection();

        public SPListItem AddItem()
        {
            return new SPListItem(this);
        }

        /// <summary>
        /// Here an ID that was never stored throws KeyNotFoundException from the dictionary, while
        /// SharePoint throws ArgumentException.
        /// </summary>
        public SPListItem GetItemById(int id)
        {
            return items[id];
        }

        internal void Store(SPListItem item)
        {
            // In this stub IDs count up from the number of stored items, starting at 1, while
            // SharePoint takes them from its content database.
            if (item.ID == 0) item.ID = items.Count + 1;
            items[item.ID] = item;
        }
    }

    public class SPListItem
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();
        private readonly SPList list;

        internal SPListItem(SPList list)
        {
            this.list = list;
        }

        public int ID { get; internal set; }

        public object this[string fieldName]
        {
            get
            {
                object value;
                return values.TryGetValue(fieldName, out value) ? value : null;
            }
            set { values[fieldName] = value; }
        }

        public void Update()
        {
            list.Store(this);
        }
    }

    /// <summary>
    /// The context of one request: the site's one web and list, and the item the form shows; none outside a request.
    /// </summary>
    public class SPContext
    {
        /// <summary>
        /// These statics make every request share one web and one list for the life of the process,
        /// unlike SharePoint, where the request's URL decides them.
        /// </summary>
        private static readonly SPWeb web = new SPWeb();
        private static readonly SPList list = new SPList();

        public static SPContext Current
        {
            get
            {
                HttpContext http = HttpContext.Current;
                if (http == null) return null;
                SPContext context = http.Items[typeof(SPContext)] as SPContext;
                if (context == null) http.Items[typeof(SPContext)] = context = new SPContext();
                return context;
            }
        }

        public SPWeb Web { get; } = web;

        public SPList List { get; } = list;

        public SPListItem ListItem { get; set; }
    }
}
