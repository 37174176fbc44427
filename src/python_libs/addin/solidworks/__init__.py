"""SolidWorks-side Python code of the add-in."""
