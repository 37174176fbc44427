"""Harness modules of the benchmark tests (src/Tests/Integration/Benchmark)."""
