"""Serialises design objects (sketches, action groups) to bytes and back."""
import pickle


def dumps(obj):
    return pickle.dumps(obj, protocol=pickle.HIGHEST_PROTOCOL)


def loads(data):
    return pickle.loads(bytes(data))
