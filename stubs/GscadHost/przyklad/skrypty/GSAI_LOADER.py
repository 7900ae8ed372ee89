# Przyklad: loader GSAI w zastepstwie — podnosi GSAI_LOADER_TICK, jak robi to prawdziwy loader.
import os
os.environ["GSAI_LOADER_TICK"] = str(int(os.environ.get("GSAI_LOADER_TICK", "0")) + 1)
print("GSAI_LOADER.py: tick", os.environ["GSAI_LOADER_TICK"])
