// Stands in for Rhino: the document, its objects, layers and views, and the events they raise.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public class RhinoDoc
    {
        /// <summary>
        /// A document with one top view of the given size.
        /// </summary>
        public RhinoDoc(Size viewSize)
        {
            Views = new ViewTable(new RhinoView(viewSize));
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
        }

        public static RhinoDoc ActiveDoc { get; set; }

        public static event EventHandler<RhinoObjectEventArgs> AddRhinoObject;
        public static event EventHandler<RhinoObjectEventArgs> DeleteRhinoObject;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;
        public static event EventHandler<RhinoModifyObjectAttributesEventArgs> ModifyObjectAttributes;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;

        public ViewTable Views { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }

        // Events can only be raised by the class that declares them, so the tables call these.
        internal void OnAdd(Guid id) { AddRhinoObject?.Invoke(this, new RhinoObjectEventArgs(id)); }
        internal void OnDelete(Guid id) { DeleteRhinoObject?.Invoke(this, new RhinoObjectEventArgs(id)); }
        internal void OnReplace() { ReplaceRhinoObject?.Invoke(this, new RhinoReplaceObjectEventArgs()); }
        internal void OnAttributes() { ModifyObjectAttributes?.Invoke(this, new RhinoModifyObjectAttributesEventArgs()); }
        internal void OnLayer() { LayerTableEvent?.Invoke(this, new LayerTableEventArgs()); }
    }
}

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(Guid id, GeometryBase geometry) { Id = id; Geometry = geometry; }

        public Guid Id { get; }
        public GeometryBase Geometry { get; internal set; }
    }

    public class RhinoObjectEventArgs : EventArgs
    {
        /// <summary>
        /// Carries only the id here; Rhino's arguments also give the object itself as TheObject.
        /// </summary>
        internal RhinoObjectEventArgs(Guid id) { ObjectId = id; }

        public Guid ObjectId { get; }
    }

    /// <summary>
    /// Empty here, whereas Rhino's arguments carry the object id and the old and new objects.
    /// </summary>
    public class RhinoReplaceObjectEventArgs : EventArgs
    {
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>
    /// Empty here; Rhino's arguments tell which layer changed, how, and its old and new state.
    /// </summary>
    public class LayerTableEventArgs : EventArgs
    {
    }

    public class ObjectTable
    {
        private readonly RhinoDoc _doc;
        private readonly Dictionary<Guid, RhinoObject> _objects = new Dictionary<Guid, RhinoObject>();

        internal ObjectTable(RhinoDoc doc) { _doc = doc; }

        public RhinoObject FindId(Guid id)
        {
            return _objects.TryGetValue(id, out RhinoObject obj) ? obj : null;
        }

        public Guid Add(GeometryBase geometry)
        {
            var obj = new RhinoObject(Guid.NewGuid(), geometry);
            _objects.Add(obj.Id, obj);
            _doc.OnAdd(obj.Id);
            return obj.Id;
        }

        public bool Replace(Guid objectId, Point3d point)
        {
            RhinoObject obj = FindId(objectId);
            if (obj == null) return false;
            obj.Geometry = new Rhino.Geometry.Point(point);
            _doc.OnReplace();
            return true;
        }

        /// <summary>
        /// Hiding changes only the object's attributes; nothing here draws objects, so none is kept.
        /// </summary>
        public bool Hide(Guid objectId, bool ignoreLayerMode)
        {
            if (FindId(objectId) == null) return false;
            _doc.OnAttributes();
            return true;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            if (!_objects.Remove(objectId)) return false;
            _doc.OnDelete(objectId);
            return true;
        }
    }

    public class LayerTable
    {
        private readonly RhinoDoc _doc;
        private readonly List<string> _names = new List<string>();

        internal LayerTable(RhinoDoc doc) { _doc = doc; }

        public int Add(string layerName, Color layerColor)
        {
            // layerColor is dropped here, while Rhino gives the new layer that colour.
            _names.Add(layerName);
            _doc.OnLayer();
            return _names.Count - 1;
        }
    }

    public class ViewTable
    {
        internal ViewTable(RhinoView view) { ActiveView = view; }

        public RhinoView ActiveView { get; }

        public void Redraw()
        {
            ActiveView.Redraw();
        }
    }
}
