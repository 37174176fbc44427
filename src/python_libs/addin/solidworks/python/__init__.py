"""Modules the C# add-in imports: solidworks_adapter, logging_bridge, updater_bridge."""
