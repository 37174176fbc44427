"""Fennetec add-in Python code (loaded by the C# add-in through Python.NET)."""
