"""Small geometry helpers on design objects (mm, radians)."""
import math

TWO_PI = 2 * math.pi


def distance(a, b):
    return math.hypot(b.x - a.x, b.y - a.y)


def arc_sweep(arc):
    """(sweep, start_angle, end_angle) of an arc drawn counter-clockwise from start to end;
    sweep is in (0, 2*pi]."""
    start = arc.start_angle()
    end = arc.end_angle()
    sweep = (end - start) % TWO_PI
    if sweep <= 1e-12:
        sweep = TWO_PI
    return (sweep, start, end)


def angle_between_lines(a, b):
    """Unsigned angle between two lines' directions, in [0, pi/2]."""
    d = abs(a.angle() - b.angle()) % math.pi
    return min(d, math.pi - d)


def midpoint(line):
    return ((line.start.x + line.end.x) / 2.0, (line.start.y + line.end.y) / 2.0)
