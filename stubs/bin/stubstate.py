"""State of the machine the Windows stand-ins in this folder act on: files under
$BELMEFEN_STUB_HOME (default ~/.belmefen-stubs), each first copied from the sample in
stubs/state/."""
import json, os, shutil

HOME = os.environ.get("BELMEFEN_STUB_HOME") or os.path.expanduser("~/.belmefen-stubs")
SAMPLES = os.path.join(os.path.dirname(os.path.dirname(os.path.abspath(__file__))), "state")


def path(name):
    os.makedirs(HOME, exist_ok=True)
    target = os.path.join(HOME, name)
    if not os.path.exists(target):
        shutil.copyfile(os.path.join(SAMPLES, name), target)
    return target


def load(name):
    with open(path(name), encoding="utf-8") as handle:
        return json.load(handle)


def save(name, value):
    with open(path(name), "w", encoding="utf-8") as handle:
        json.dump(value, handle, ensure_ascii=False, indent=1)


def log(name, line):
    os.makedirs(HOME, exist_ok=True)
    with open(os.path.join(HOME, name), "a", encoding="utf-8") as handle:
        handle.write(line + "\n")
