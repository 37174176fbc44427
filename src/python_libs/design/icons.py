"""The constraint symbols a suggestion can show in the shadow overlay. The C# renderer maps each
name to its image file."""
import enum

# Share of transparency of every shadow icon (0 opaque, 1 invisible).
ICON_TRANSPARENCY = 0.2


class FennetecIcons(enum.Enum):
    COINCIDENT = "COINCIDENT"
    PERPENDICULAR = "PERPENDICULAR"
    PARALLEL = "PARALLEL"
    TANGENT = "TANGENT"
    CONCENTRIC = "CONCENTRIC"
    SYMMETRY = "SYMMETRY"
    EQUALS = "EQUALS"
    HORIZONTAL = "HORIZONTAL"
    VERTICAL = "VERTICAL"
    DIMENSION = "DIMENSION"
    CIRCLE_CENTERLINE = "CIRCLE_CENTERLINE"
    RECTANGLE_CENTERLINE = "RECTANGLE_CENTERLINE"
