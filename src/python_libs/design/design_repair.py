"""Fix-ups run on a sketch after it is read: the bounding box."""
import math

from design import design


def _sweeps(entity, angle):
    """False only for an arc whose counter-clockwise sweep from start to end misses angle."""
    if not isinstance(entity, design.Arc):
        return True
    start = entity.start_angle()
    return (angle - start) % (2 * math.pi) <= (entity.end_angle() - start) % (2 * math.pi)


def _extent(entity):
    """(xs, ys) of the places an entity reaches."""
    xs, ys = [], []
    if isinstance(entity, design.Point):
        return [entity.x], [entity.y]
    radius = getattr(entity, "radius", None) or getattr(entity, "major_radius", None)
    center = getattr(entity, "center", None)
    if center is not None and radius:
        # The right, top, left and bottom extremes, those an arc's sweep reaches.
        for quarter, (dx, dy) in enumerate(((1, 0), (0, 1), (-1, 0), (0, -1))):
            if _sweeps(entity, quarter * math.pi / 2):
                xs.append(center.x + radius * dx)
                ys.append(center.y + radius * dy)
    for p in entity.points() if isinstance(entity, design.Curve) else []:
        xs.append(p.x)
        ys.append(p.y)
    for p in getattr(entity, "control_points", None) or []:
        if hasattr(p, "x"):
            xs.append(p.x)
            ys.append(p.y)
    return xs, ys


def update_bounding_box_sketch(sketch):
    """Sets sketch.bounds_min / bounds_max (EphemeralPoint) over every point and curve; leaves
    them None for an empty sketch."""
    xs, ys = [], []
    for entity in list(sketch.points.values()) + list(sketch.curves.values()):
        ex, ey = _extent(entity)
        xs += ex
        ys += ey
    if not xs:
        sketch.bounds_min = sketch.bounds_max = None
        return sketch
    sketch.bounds_min = design.EphemeralPoint(x=min(xs), y=min(ys), z=0.0)
    sketch.bounds_max = design.EphemeralPoint(x=max(xs), y=max(ys), z=0.0)
    return sketch
