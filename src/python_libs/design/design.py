"""The sketch model the add-in converts to and from the CAD host (lengths in mm, angles in radians).

Every class takes keyword arguments only; the C# converters (SwFrom / SwTo) build and read these
objects by class name and attribute name. A Sketch holds its entities in four dicts keyed by id:
points, curves, constraints and dimensions.
"""
import copy
import enum
import itertools
import math


class LinearOrientation(enum.Enum):
    HORIZONTAL = "HORIZONTAL"
    VERTICAL = "VERTICAL"
    ALIGNED = "ALIGNED"


class SmoothType(enum.Enum):
    G2 = "G2"
    G3 = "G3"


class PatternDistanceType(enum.Enum):
    SPACING = "SPACING"
    TOTAL = "TOTAL"


class Model:
    """Base of every model object: the fields of FIELDS with their defaults, plus any extra keyword."""
    FIELDS = {}

    def __init__(self, **kwargs):
        for name, default in self.FIELDS.items():
            setattr(self, name, kwargs.pop(name) if name in kwargs else copy.copy(default))
        for name, value in kwargs.items():
            setattr(self, name, value)

    def __repr__(self):
        shown = ", ".join(f"{k}={getattr(self, k, None)!r}" for k in ("id",) if getattr(self, k, None) is not None)
        return f"{type(self).__name__}({shown})"


class Vector(Model):
    FIELDS = {"x": 0.0, "y": 0.0, "z": 0.0}


class EphemeralPoint(Model):
    """A location that is not a sketch entity (text positions, icon anchors, bounds)."""
    FIELDS = {"x": 0.0, "y": 0.0, "z": 0.0}


class Point(Model):
    FIELDS = {"x": 0.0, "y": 0.0, "z": 0.0, "id": None, "fixed": False, "construction": False}


# ---- curves ---------------------------------------------------------------------------------

class Curve(Model):
    FIELDS = {"id": None, "construction": False, "fixed": False}

    def points(self):
        """The design points this curve owns (endpoints, center...)."""
        return [p for p in (getattr(self, n, None) for n in ("start", "end", "center", "apex"))
                if isinstance(p, Point)]


class Line(Curve):
    FIELDS = {**Curve.FIELDS, "start": None, "end": None, "centerline": False}

    def length(self):
        return math.hypot(self.end.x - self.start.x, self.end.y - self.start.y)

    def angle(self):
        """Direction in [0, pi)."""
        return math.atan2(self.end.y - self.start.y, self.end.x - self.start.x) % math.pi


class Circle(Curve):
    FIELDS = {**Curve.FIELDS, "center": None, "radius": 0.0}


class Arc(Curve):
    """Counter-clockwise from start to end around center."""
    FIELDS = {**Curve.FIELDS, "center": None, "start": None, "end": None, "radius": 0.0}

    def start_angle(self):
        return math.atan2(self.start.y - self.center.y, self.start.x - self.center.x)

    def end_angle(self):
        return math.atan2(self.end.y - self.center.y, self.end.x - self.center.x)


class Ellipse(Curve):
    FIELDS = {**Curve.FIELDS, "center": None, "major_axis": None, "major_radius": 0.0, "minor_radius": 0.0}


class EllipticalArc(Ellipse):
    FIELDS = {**Ellipse.FIELDS, "start": None, "end": None}


class ConicCurve(Curve):
    FIELDS = {**Curve.FIELDS, "start": None, "end": None, "apex": None, "rho": 0.5}


class SplineControl(Model):
    FIELDS = {"point": None, "tangent": None}


class FittedSpline(Curve):
    FIELDS = {**Curve.FIELDS, "controls": []}

    def points(self):
        return [c.point for c in self.controls if isinstance(getattr(c, "point", None), Point)]


class NurbsCurve(Curve):
    FIELDS = {**Curve.FIELDS, "control_points": [], "degree": 3, "knots": [], "weights": None,
              "is_periodic": False, "is_rational": False}


class FixedSpline(Curve):
    FIELDS = {**Curve.FIELDS, "nurbs_geometry": None}



# ---- constraints ----------------------------------------------------------------------------

class Constraint(Model):
    FIELDS = {"id": None}


class _Pair(Constraint):
    FIELDS = {"id": None, "first": None, "second": None}


class HorizontalConstraint(Constraint):
    FIELDS = {"id": None, "line": None}


class VerticalConstraint(Constraint):
    FIELDS = {"id": None, "line": None}


class HorizontalPointsConstraint(_Pair):
    pass


class VerticalPointsConstraint(_Pair):
    pass


class CoincidentConstraint(_Pair):
    pass


class CoincidentPointConstraint(_Pair):
    pass


class CoincidentCurveConstraint(_Pair):
    """first is the point, second the curve."""


class ParallelConstraint(_Pair):
    pass


class PerpendicularConstraint(_Pair):
    pass


class TangentConstraint(_Pair):
    pass


class ConcentricConstraint(_Pair):
    pass


class EqualConstraint(_Pair):
    pass


class CollinearConstraint(_Pair):
    pass


class MidpointConstraint(_Pair):
    """first is the curve, second the point."""


class SymmetryConstraint(_Pair):
    FIELDS = {**_Pair.FIELDS, "symmetry_line": None}


class SmoothConstraint(_Pair):
    FIELDS = {**_Pair.FIELDS, "smooth_type": SmoothType.G2}


class MergeConstraint(_Pair):
    pass


class PierceThroughConstraint(_Pair):
    pass


class FixConstraint(Constraint):
    FIELDS = {"id": None, "entity": None}


class PolygonConstraint(Constraint):
    FIELDS = {"id": None, "center": None, "points": [], "lines": []}


class OffsetConstraint(Constraint):
    FIELDS = {"id": None, "parents": [], "children": [], "dimension": None, "distance": 0.0,
              "topology_matched": True}


class LinearPatternSpec(Model):
    FIELDS = {"quantity": 1, "distance": 0.0, "symmetric": False, "direction": None}


class RectangularPatternConstraint(Constraint):
    FIELDS = {"id": None, "parents": [], "children": [], "suppressed": [],
              "distance_type": PatternDistanceType.SPACING, "first": None, "second": None}


class CircularPatternConstraint(Constraint):
    FIELDS = {"id": None, "parents": [], "children": [], "suppressed": [], "center": None,
              "quantity": 1, "angle": 0.0, "symmetric": False}


# ---- dimensions -----------------------------------------------------------------------------

class Dimension(Model):
    FIELDS = {"id": None, "value": 0.0, "text_position": None, "is_driving": True}


class LinearDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "first": None, "second": None, "orientation": LinearOrientation.ALIGNED}


class LinearDiameterDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "first": None, "second": None}


class AngularDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "first": None, "second": None}


class ConcentricDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "first": None, "second": None}


class RadialDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "entity": None}


class DiameterDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "entity": None}


class EllipseMajorRadiusDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "entity": None}


class EllipseMinorRadiusDimension(Dimension):
    FIELDS = {**Dimension.FIELDS, "entity": None}


# ---- sketch ---------------------------------------------------------------------------------

_anonymous = itertools.count(1)


class Sketch(Model):
    FIELDS = {"id": None, "origin": None, "bounds_min": None, "bounds_max": None}

    def __init__(self, **kwargs):
        super().__init__(**kwargs)
        self.points = {}
        self.curves = {}
        self.constraints = {}
        self.dimensions = {}
        # What a read from the CAD host had to leave out (one message each).
        self.read_omissions = []

    @property
    def partially_read(self):
        return len(self.read_omissions) > 0

    def _bucket(self, obj):
        if isinstance(obj, Point):
            return self.points
        if isinstance(obj, Curve):
            return self.curves
        if isinstance(obj, Dimension):
            return self.dimensions
        return self.constraints

    def add(self, obj):
        """Adds an entity under its id (an id-less one under a private key) and returns it."""
        if not isinstance(obj, Model):
            raise TypeError(f"Sketch.add takes a design entity, not {type(obj).__name__}")
        key = getattr(obj, "id", None)
        if key is None:
            key = f"_anonymous_{next(_anonymous)}"
        self._bucket(obj)[key] = obj
        return obj

    def _buckets(self):
        return (self.points, self.curves, self.constraints, self.dimensions)

    def contains(self, id):
        return any(id in b for b in self._buckets())

    def get(self, id):
        for b in self._buckets():
            if id in b:
                return b[id]
        return None

    def remove(self, id):
        for b in self._buckets():
            if id in b:
                return b.pop(id)
        return None

    def filter(self, cls):
        """Every entity that is an instance of cls, as a dict by key."""
        return {k: v for b in self._buckets() for k, v in b.items() if isinstance(v, cls)}

    def entities(self):
        return [v for b in self._buckets() for v in b.values()]

    def get_max_bounded_len(self):
        """The larger side of the bounding box (1.0 when the sketch has no extent)."""
        if self.bounds_min is None or self.bounds_max is None:
            from design import design_repair
            design_repair.update_bounding_box_sketch(self)
        if self.bounds_min is None or self.bounds_max is None:
            return 1.0
        size = max(self.bounds_max.x - self.bounds_min.x, self.bounds_max.y - self.bounds_min.y)
        return size if size > 0 else 1.0
