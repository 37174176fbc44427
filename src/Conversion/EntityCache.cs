/*
 * Paired lookups between SolidWorks entity objects and their string design ids, plus the design
 * object converted for each id, and the ellipse-axis owners that let an axis distance dimension be
 * read back as an ellipse radius. Every miss answers null (or false), never throws.
 */
using System;
using System.Collections.Generic;

namespace Fennetec.Addin.SW.Conversion
{
    /// <summary>
    /// Tracks the correspondence between SolidWorks entities and design ids for one conversion.
    /// </summary>
    public class EntityCache
    {
        private readonly Dictionary<object, string> _idByEntity = new Dictionary<object, string>();
        private readonly Dictionary<string, object> _entityById = new Dictionary<string, object>();
        private readonly Dictionary<string, object> _designById = new Dictionary<string, object>();
        private readonly Dictionary<(string Center, string Axis), (object Owner, bool Major)> _ellipseAxisOwners =
            new Dictionary<(string Center, string Axis), (object Owner, bool Major)>();

        /// <summary>Number of registered entity/id pairs.</summary>
        public int Count => _entityById.Count;

        /// <summary>True once any ellipse has registered its axis points.</summary>
        public bool HasEllipseAxisOwners => _ellipseAxisOwners.Count > 0;

        /// <summary>
        /// Registers the entity under the id in both directions, with its design object when given.
        /// A null id throws before anything is stored.
        /// </summary>
        public void Register(object swEntity, string id, object designObject = null)
        {
            if (id == null) throw new ArgumentNullException(nameof(id));
            if (swEntity == null) throw new ArgumentNullException(nameof(swEntity));

            if (_entityById.TryGetValue(id, out var previous)) _idByEntity.Remove(previous);
            _idByEntity[swEntity] = id;
            _entityById[id] = swEntity;
            if (designObject != null) _designById[id] = designObject;
        }

        public bool Contains(object swEntity) => swEntity != null && _idByEntity.ContainsKey(swEntity);

        public bool ContainsId(string id) => id != null && _entityById.ContainsKey(id);

        public string GetDesignId(object swEntity) =>
            swEntity != null && _idByEntity.TryGetValue(swEntity, out var id) ? id : null;

        public object GetSwEntity(string id) =>
            id != null && _entityById.TryGetValue(id, out var entity) ? entity : null;

        /// <summary>The design object registered under the id.</summary>
        public object GetDesignObject(string id) =>
            id != null && _designById.TryGetValue(id, out var design) ? design : null;

        /// <summary>The design object registered for the SolidWorks entity.</summary>
        public object GetDesignObject(object swEntity) => GetDesignObject(GetDesignId(swEntity));

        /// <summary>Records that the axis point belongs to the ellipse centred on centerId.</summary>
        public void RegisterEllipseAxisOwner(string centerId, string axisPointId, object designEllipse, bool isMajor)
        {
            if (centerId == null || axisPointId == null || designEllipse == null) return;
            _ellipseAxisOwners[(centerId, axisPointId)] = (designEllipse, isMajor);
        }

        /// <summary>
        /// Finds the ellipse that owns the (center, axis point) pair, in either order.
        /// </summary>
        public bool TryGetEllipseAxisOwner(string pointId1, string pointId2, out dynamic designEllipse, out bool isMajor)
        {
            if (pointId1 != null && pointId2 != null
                && (_ellipseAxisOwners.TryGetValue((pointId1, pointId2), out var found)
                    || _ellipseAxisOwners.TryGetValue((pointId2, pointId1), out found)))
            {
                designEllipse = found.Owner;
                isMajor = found.Major;
                return true;
            }

            designEllipse = null;
            isMajor = false;
            return false;
        }

        public void Clear()
        {
            _idByEntity.Clear();
            _entityById.Clear();
            _designById.Clear();
            _ellipseAxisOwners.Clear();
        }
    }
}
