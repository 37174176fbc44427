"""Python harnesses that the add-in's integration tests import through Python.NET."""
