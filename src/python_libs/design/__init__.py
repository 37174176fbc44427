"""The CAD-neutral sketch model (design.design), suggestion actions and helpers."""
