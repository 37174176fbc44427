"""What a suggestion does to a sketch (cad actions) and what it shows while previewed (gui actions).

An ActionGroup is one suggestion: an id, a name for the panel and a list of cad actions. Each cad
action carries gui actions: IconGuiAction draws a constraint symbol at a location, and
HighlightGuiAction colours an entity in the shadow overlay.
"""
import enum


class Colors(enum.Enum):
    """RGB, 0-255."""
    BLUE = (26, 128, 255)
    GREEN = (0, 255, 0)
    ORANGE = (255, 150, 30)
    RED = (255, 0, 0)
    GREY = (128, 128, 128)


class HighlightStyle:
    def __init__(self, color=Colors.RED, transparency=0.2):
        self.color = color
        self.transparency = transparency


DEFAULT_HIGHLIGHT_STYLE = HighlightStyle()


class BaseGuiAction:
    pass


class IconGuiAction(BaseGuiAction):
    def __init__(self, icon=None, location=None):
        self.icon = icon
        self.location = location


class HighlightGuiAction(BaseGuiAction):
    def __init__(self, entity=None, highlight_style=None):
        self.entity = entity
        self.highlight_style = highlight_style


class BaseCadAction:
    def __init__(self, gui_actions=None):
        self.gui_actions = list(gui_actions) if gui_actions is not None else []


class AddEntityAction(BaseCadAction):
    """Adds entity (a curve, point, constraint or dimension) to the sketch."""
    def __init__(self, entity=None, gui_actions=None):
        super().__init__(gui_actions)
        self.entity = entity


class RemoveEntityAction(BaseCadAction):
    def __init__(self, entity=None, gui_actions=None):
        super().__init__(gui_actions)
        self.entity = entity


class ModifyEntityAction(BaseCadAction):
    """Replaces entity by new_entity (same id)."""
    def __init__(self, entity=None, new_entity=None, gui_actions=None):
        super().__init__(gui_actions)
        self.entity = entity
        self.new_entity = new_entity


class ActionGroup:
    def __init__(self, id=None, actions=None, name=None, score=0.0):
        self.id = id
        self.actions = list(actions) if actions is not None else []
        self.name = name if name is not None else id
        self.score = score


def highlight_styles(actions):
    """{entity id: HighlightStyle} over every HighlightGuiAction of the actions; an action without a
    style gets the default one, and a later entry for the same id wins."""
    styles = {}
    for action in actions or []:
        for gui in getattr(action, "gui_actions", None) or []:
            if isinstance(gui, HighlightGuiAction):
                entity_id = getattr(gui.entity, "id", None)
                if entity_id is not None:
                    styles[entity_id] = gui.highlight_style or DEFAULT_HIGHLIGHT_STYLE
    return styles
