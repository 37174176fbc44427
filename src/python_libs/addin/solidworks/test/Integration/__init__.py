"""Harnesses for the integration tests (src/Tests/Integration)."""
