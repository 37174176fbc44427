"""Tells whether an entity's geometry moved between two reads of a sketch."""
import numbers

# Relative to the sketch size: a change below this share of it is solver noise.
RELATIVE_TOLERANCE = 1e-6
_GEOMETRY = ("x", "y", "z", "start", "end", "center", "apex", "radius", "major_radius",
             "minor_radius", "major_axis", "controls", "point", "construction")


def _changed(a, b, tol):
    if isinstance(a, bool) or isinstance(b, bool):
        return bool(a) != bool(b)
    if isinstance(a, numbers.Number) and isinstance(b, numbers.Number):
        return abs(float(a) - float(b)) > tol
    if a is None or b is None:
        return (a is None) != (b is None)
    if isinstance(a, (list, tuple)):
        return len(a) != len(b) or any(_changed(x, y, tol) for x, y in zip(a, b))
    if type(a).__name__ != type(b).__name__:
        return True
    for n in _GEOMETRY:
        if hasattr(a, n) != hasattr(b, n):
            return True
        if hasattr(a, n) and _changed(getattr(a, n), getattr(b, n), tol):
            return True
    return False


def has_entity_changed(before, after, max_bounded_len=1.0):
    """True when after differs from before by more than the tolerance scaled to the sketch size."""
    tol = RELATIVE_TOLERANCE * (float(max_bounded_len) if max_bounded_len else 1.0)
    return _changed(before, after, tol)
