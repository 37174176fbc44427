"""The suggestion engine: looks at a sketch read from the CAD host and proposes the relations it
nearly satisfies but does not have yet.

compute_suggestions(sketch) returns ActionGroups (best first), each adding one constraint:
  - a line within a few degrees of horizontal / vertical  -> horizontal / vertical
  - two other lines nearly parallel / perpendicular        -> parallel / perpendicular
  - two lines of nearly the same length                    -> equal
  - two circles or arcs of nearly the same radius          -> equal
  - two circles or arcs with nearly the same center        -> concentric
  - a line nearly touching a circle or arc                 -> tangent
  - two distinct points nearly on top of each other        -> coincident
apply_group(group, add, remove) carries a group's actions out through the given callbacks.
"""
import math

from design import cad_action, design, design_math
from design.icons import FennetecIcons

ANGLE_TOLERANCE = math.radians(3.0)
# Relative to the larger of the two values compared.
SIZE_TOLERANCE = 0.05
# Share of the sketch size under which two points or centers count as "nearly" together.
DISTANCE_SHARE = 0.02
MIN_DISTANCE_MM = 0.5
MAX_SUGGESTIONS = 10
# Icons sit this far (mm) above the place they mark.
ICON_OFFSET_MM = 3.0


class _Candidate:
    def __init__(self, kind, name, constraint, entities, deviation, icon, where):
        self.kind = kind
        self.name = name
        self.constraint = constraint
        self.entities = entities
        self.deviation = deviation
        self.icon = icon
        self.where = where


def _lines(sketch):
    return [c for c in sketch.curves.values()
            if isinstance(c, design.Line) and c.id is not None and not c.construction
            and c.start is not None and c.end is not None and c.length() > 1e-9]


def _rounds(sketch):
    return [c for c in sketch.curves.values()
            if isinstance(c, (design.Circle, design.Arc)) and c.id is not None
            and c.center is not None and c.radius > 0]


def _key(kind, *entities):
    return (kind, frozenset(getattr(e, "id", None) for e in entities))


def existing_relations(sketch):
    """Keys of the relations the sketch already has, in the form _key builds."""
    keys = set()
    for c in sketch.constraints.values():
        kind = type(c).__name__
        if hasattr(c, "line") and c.line is not None:
            keys.add(_key(kind, c.line))
        elif getattr(c, "first", None) is not None and getattr(c, "second", None) is not None:
            keys.add(_key(kind, c.first, c.second))
            if kind in ("CoincidentPointConstraint", "CoincidentConstraint"):
                keys.add(_key("CoincidentPointConstraint", c.first, c.second))
    return keys


def _constrained_hv(sketch):
    ids = set()
    for c in sketch.constraints.values():
        if isinstance(c, (design.HorizontalConstraint, design.VerticalConstraint)) and c.line is not None:
            ids.add(c.line.id)
    return ids


def _near_axis(line):
    """(deviation from horizontal, deviation from vertical)."""
    a = line.angle()
    horizontal = min(a, math.pi - a)
    return horizontal, abs(a - math.pi / 2)


def _relative(a, b):
    big = max(abs(a), abs(b))
    return abs(a - b) / big if big > 0 else 0.0


def _icon_at(x, y):
    return design.EphemeralPoint(x=x, y=y + ICON_OFFSET_MM, z=0.0)


def _candidates(sketch):
    size = sketch.get_max_bounded_len()
    near = max(MIN_DISTANCE_MM, DISTANCE_SHARE * size)
    have = existing_relations(sketch)
    hv = _constrained_hv(sketch)
    lines = _lines(sketch)
    rounds = _rounds(sketch)
    found = []

    def propose(kind, name, constraint_cls, entities, deviation, icon, where, **fields):
        if _key(kind, *entities) in have:
            return
        ids = "_".join(str(e.id) for e in entities)
        if len(entities) == 1:
            constraint = constraint_cls(id=f"sugg_{kind}_{ids}", line=entities[0])
        else:
            constraint = constraint_cls(id=f"sugg_{kind}_{ids}", first=entities[0], second=entities[1], **fields)
        found.append(_Candidate(kind, name, constraint, entities, deviation, icon, where))

    # Horizontal / vertical.
    axis_like = set()
    for line in lines:
        if line.id in hv:
            axis_like.add(line.id)
            continue
        dh, dv = _near_axis(line)
        mx, my = design_math.midpoint(line)
        if dh <= ANGLE_TOLERANCE:
            axis_like.add(line.id)
            propose("HorizontalConstraint", "Horizontal", design.HorizontalConstraint, [line],
                    dh / ANGLE_TOLERANCE, FennetecIcons.HORIZONTAL, (mx, my))
        elif dv <= ANGLE_TOLERANCE:
            axis_like.add(line.id)
            propose("VerticalConstraint", "Vertical", design.VerticalConstraint, [line],
                    dv / ANGLE_TOLERANCE, FennetecIcons.VERTICAL, (mx, my))

    # Pairs of lines.
    for i, a in enumerate(lines):
        for b in lines[i + 1:]:
            ax, ay = design_math.midpoint(a)
            bx, by = design_math.midpoint(b)
            where = ((ax + bx) / 2.0, (ay + by) / 2.0)
            if a.id not in axis_like or b.id not in axis_like:
                angle = design_math.angle_between_lines(a, b)
                if angle <= ANGLE_TOLERANCE:
                    propose("ParallelConstraint", "Parallel", design.ParallelConstraint, [a, b],
                            angle / ANGLE_TOLERANCE, FennetecIcons.PARALLEL, where)
                elif math.pi / 2 - angle <= ANGLE_TOLERANCE:
                    propose("PerpendicularConstraint", "Perpendicular", design.PerpendicularConstraint,
                            [a, b], (math.pi / 2 - angle) / ANGLE_TOLERANCE, FennetecIcons.PERPENDICULAR, where)
            rel = _relative(a.length(), b.length())
            if rel <= SIZE_TOLERANCE:
                propose("EqualConstraint", "Equal length", design.EqualConstraint, [a, b],
                        rel / SIZE_TOLERANCE, FennetecIcons.EQUALS, where)

    # Pairs of circles / arcs.
    for i, a in enumerate(rounds):
        for b in rounds[i + 1:]:
            where = ((a.center.x + b.center.x) / 2.0, (a.center.y + b.center.y) / 2.0)
            rel = _relative(a.radius, b.radius)
            if rel <= SIZE_TOLERANCE:
                propose("EqualConstraint", "Equal radius", design.EqualConstraint, [a, b],
                        rel / SIZE_TOLERANCE, FennetecIcons.EQUALS, where)
            gap = design_math.distance(a.center, b.center)
            if a.center.id != b.center.id and gap <= near:
                propose("ConcentricConstraint", "Concentric", design.ConcentricConstraint, [a, b],
                        gap / near, FennetecIcons.CONCENTRIC, (a.center.x, a.center.y))

    # Line tangent to a circle / arc.
    for line in lines:
        for r in rounds:
            gap = abs(_distance_to_line(r.center, line) - r.radius)
            if gap <= near and not _touches_inside(line, r):
                propose("TangentConstraint", "Tangent", design.TangentConstraint, [line, r],
                        gap / near, FennetecIcons.TANGENT, (r.center.x, r.center.y + r.radius))

    # Points nearly together.
    points = [p for p in sketch.points.values() if p.id is not None]
    same_curve = set()
    for c in sketch.curves.values():
        owned = [p.id for p in c.points()] if isinstance(c, design.Curve) else []
        for i, p in enumerate(owned):
            for q in owned[i + 1:]:
                same_curve.add(frozenset((p, q)))
    for i, p in enumerate(points):
        for q in points[i + 1:]:
            gap = design_math.distance(p, q)
            if gap <= near and frozenset((p.id, q.id)) not in same_curve:
                propose("CoincidentPointConstraint", "Coincident", design.CoincidentPointConstraint,
                        [p, q], gap / near, FennetecIcons.COINCIDENT, (p.x, p.y))
    return found


def _distance_to_line(point, line):
    dx, dy = line.end.x - line.start.x, line.end.y - line.start.y
    return abs(dy * (point.x - line.start.x) - dx * (point.y - line.start.y)) / math.hypot(dx, dy)


def _touches_inside(line, round_):
    """True when the center's foot on the line falls outside the segment (then it is no tangency)."""
    dx, dy = line.end.x - line.start.x, line.end.y - line.start.y
    t = ((round_.center.x - line.start.x) * dx + (round_.center.y - line.start.y) * dy) / (dx * dx + dy * dy)
    return t < -0.05 or t > 1.05


def to_group(candidate, index):
    gui = [cad_action.IconGuiAction(icon=candidate.icon, location=_icon_at(*candidate.where))]
    for entity in candidate.entities:
        gui.append(cad_action.HighlightGuiAction(entity=entity))
    action = cad_action.AddEntityAction(entity=candidate.constraint, gui_actions=gui)
    return cad_action.ActionGroup(id=f"suggestion_{index}_{candidate.constraint.id}",
                                  actions=[action], name=candidate.name,
                                  score=1.0 - candidate.deviation)


def compute_suggestions(sketch, selection_ids=None, limit=MAX_SUGGESTIONS):
    """The best suggestions for the sketch, as ActionGroups; those touching a selected entity come
    first, then the closest fits."""
    if sketch is None:
        return []
    selected = set(selection_ids or [])
    found = _candidates(sketch)
    found.sort(key=lambda c: (not any(e.id in selected for e in c.entities), c.deviation))
    return [to_group(c, i + 1) for i, c in enumerate(found[:limit])]


def _applied(result):
    return result is not None and result is not False


def apply_group(group, add, remove=None):
    """Carries out the group's actions: add(entity) for AddEntityAction (and the new entity of a
    ModifyEntityAction), remove(entity) for RemoveEntityAction. Returns True when every step gave
    a result (neither None nor the False of a relation that was not applied)."""
    ok = True
    for action in group.actions:
        if isinstance(action, cad_action.AddEntityAction):
            ok = _applied(add(action.entity)) and ok
        elif isinstance(action, cad_action.ModifyEntityAction):
            if remove is not None:
                remove(action.entity)
            ok = _applied(add(action.new_entity)) and ok
        elif isinstance(action, cad_action.RemoveEntityAction):
            ok = remove is not None and remove(action.entity) is not False and ok
    return ok
