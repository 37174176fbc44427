"""Harness of the bracket benchmark (src/Tests/Integration/Benchmark/BracketSketch.cs).

bracket_design_sketch builds the bent bracket as a design.Sketch (lengths in mm) for SwTo to draw.
BenchmarkSession collects a benchmark's report lines; save writes them to a file and returns its path.
"""
import datetime
import json
import os

from design import design as d


def bracket_design_sketch():
    """An L bracket bent through 90 degrees: two 10 mm legs joined by concentric bend arcs (inner
    radius 5, outer 15) with a hole in each leg. Partly defined: the straight edges carry
    horizontal/vertical relations, the bend is tangent and concentric, and a few sizes are dimensioned."""
    sketch = d.Sketch(id="bracket")

    def point(id, x, y):
        return sketch.add(d.Point(id=id, x=x, y=y, z=0))

    # Outline, counter-clockwise from the start of the bottom edge.
    a = point("a", 15, 0)
    b = point("b", 60, 0)
    c = point("c", 60, 10)
    p_d = point("d", 15, 10)
    e = point("e", 10, 15)
    f = point("f", 10, 50)
    g = point("g", 0, 50)
    h = point("h", 0, 15)
    bend = point("bend", 15, 15)

    bottom = sketch.add(d.Line(id="bottom", start=a, end=b))
    foot = sketch.add(d.Line(id="foot", start=b, end=c))
    top = sketch.add(d.Line(id="top", start=c, end=p_d))
    # Arcs run counter-clockwise from start to end around the bend centre.
    inner = sketch.add(d.Arc(id="inner_bend", center=bend, start=e, end=p_d, radius=5))
    inside = sketch.add(d.Line(id="inside", start=e, end=f))
    head = sketch.add(d.Line(id="head", start=f, end=g))
    outside = sketch.add(d.Line(id="outside", start=g, end=h))
    outer = sketch.add(d.Arc(id="outer_bend", center=bend, start=h, end=a, radius=15))

    # One hole in each leg.
    hole_foot_center = point("hole_foot_center", 45, 5)
    hole_head_center = point("hole_head_center", 5, 35)
    sketch.add(d.Circle(id="hole_foot", center=hole_foot_center, radius=2.5))
    hole_head = sketch.add(d.Circle(id="hole_head", center=hole_head_center, radius=2.5))

    for line in (bottom, top, head):
        sketch.add(d.HorizontalConstraint(id=f"horizontal_{line.id}", line=line))
    for line in (foot, inside, outside):
        sketch.add(d.VerticalConstraint(id=f"vertical_{line.id}", line=line))
    sketch.add(d.TangentConstraint(id="tangent_inner_top", first=inner, second=top))
    sketch.add(d.TangentConstraint(id="tangent_outer_bottom", first=outer, second=bottom))
    sketch.add(d.EqualConstraint(id="equal_holes", first=sketch.get("hole_foot"), second=hole_head))

    sketch.add(d.LinearDimension(id="thickness", first=b, second=c, value=10,
                                 orientation=d.LinearOrientation.VERTICAL,
                                 text_position=d.EphemeralPoint(x=68, y=5)))
    sketch.add(d.LinearDimension(id="head_width", first=f, second=g, value=10,
                                 orientation=d.LinearOrientation.HORIZONTAL,
                                 text_position=d.EphemeralPoint(x=5, y=58)))
    sketch.add(d.RadialDimension(id="bend_radius", entity=inner, value=5,
                                 text_position=d.EphemeralPoint(x=8, y=8)))
    return sketch


class BenchmarkSession:
    """One benchmark run: its name, the CAD revision it ran on and the lines it reports."""

    def __init__(self, name, revision):
        self.name = name
        self.revision = revision
        self.started = datetime.datetime.now()
        self._lines = [f"{name} on revision {revision or 'unknown'}, started {self.started:%Y-%m-%d %H:%M:%S}"]

    def report_lines(self):
        """The report, one string a line."""
        return list(self._lines)

    def save(self):
        """Writes the session to a JSON file in the Fennetec benchmarks folder (beside the logs) and returns its path."""
        base = os.environ.get("LOCALAPPDATA") or os.path.join(os.path.expanduser("~"), ".local", "share")
        folder = os.path.join(base, "Fennetec", "benchmarks")
        os.makedirs(folder, exist_ok=True)
        path = os.path.join(folder, f"{self.name}-{self.started:%Y%m%d-%H%M%S}.json")
        with open(path, "w", encoding="utf-8") as out:
            json.dump({"name": self.name, "revision": self.revision,
                       "started": self.started.isoformat(), "lines": self._lines}, out, indent=2)
        return path
