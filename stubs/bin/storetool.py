# Shared part of the stand-ins for the store tools `legendary` (Epic Games) and `nile` (Amazon
# Games) in this folder. The owned games come from store-data.json beside this file; the sign-in
# state and the installs are kept in $DALSAVAN_DATA_DIR/stub-tools/<tool>/. An install writes 20
# parts into <base path>/<folder>/.parts, one per step (STUB_TOOL_STEP_SECONDS, default 0.4 s), so
# a killed install leaves its parts and the next install of the game continues from them. The
# installed game is a small shell program that runs for a minute.
import json
import os
import shutil
import subprocess
import sys
import time

HERE = os.path.dirname(os.path.realpath(__file__))
MIB = 1024 * 1024
PARTS = 20


def log(message):
    print(message, file=sys.stderr, flush=True)


def fail(message, code=1):
    log(message)
    sys.exit(code)


def print_json(value):
    print(json.dumps(value, indent=2), flush=True)


class Store:
    def __init__(self, tool):
        with open(os.path.join(HERE, "store-data.json"), encoding="utf-8") as file:
            data = json.load(file)[tool]
        self.tool = tool
        self.account = data["account"]
        self.games = data["games"]
        root = os.environ.get("DALSAVAN_DATA_DIR") or os.path.join(os.path.expanduser("~"), ".local", "share", "Dalsavan")
        self.state_dir = os.path.join(os.path.abspath(root), "stub-tools", tool)
        self.default_base = os.path.join(os.path.abspath(root), "stub-tools", "Games")
        os.makedirs(self.state_dir, exist_ok=True)

    def load(self, name, default):
        path = os.path.join(self.state_dir, name)
        if not os.path.exists(path):
            return default
        with open(path, encoding="utf-8") as file:
            return json.load(file)

    def save(self, name, value):
        with open(os.path.join(self.state_dir, name), "w", encoding="utf-8") as file:
            json.dump(value, file, indent=2)

    def user(self):
        return self.load("user.json", None)

    def game(self, game_id):
        for game in self.games:
            if game["id"] == game_id:
                return game
        fail(f"Could not find {game_id} in the library")

    def installed(self):
        return self.load("installed.json", {})

    def install(self, game_id, base_path, report):
        """Downloads the parts still missing, calling report(done, total_bytes, seconds) after each."""
        game = self.game(game_id)
        folder = os.path.join(os.path.abspath(base_path or self.default_base), "".join(c for c in game["title"] if c.isalnum()))
        parts = os.path.join(folder, ".parts")
        os.makedirs(parts, exist_ok=True)
        log(f"Install path: {folder}")
        done = len(os.listdir(parts))
        if done:
            log(f"Resuming download: {done} of {PARTS} parts already downloaded")
        step = float(os.environ.get("STUB_TOOL_STEP_SECONDS", "0.4"))
        started = time.time()
        for index in range(done, PARTS):
            time.sleep(step)
            open(os.path.join(parts, f"{index:03d}"), "w").close()
            report(index + 1, game["size_mib"] * MIB, max(time.time() - started, step), step)
        executable = os.path.join(folder, game["executable"])
        with open(executable, "w", encoding="utf-8") as file:
            file.write("#!/bin/sh\n"
                       f"# {game['title']}, installed by the {self.tool} stand-in: a stand-in game that runs for a minute.\n"
                       f"echo \"{game['title']} em execução\"\n"
                       "i=0; while [ $i -lt 60 ]; do sleep 1; i=$((i+1)); done\n")
        os.chmod(executable, 0o755)
        shutil.rmtree(parts)
        installed = self.installed()
        installed[game_id] = {"path": folder, "executable": game["executable"], "size": game["size_mib"] * MIB}
        self.save("installed.json", installed)
        return game, folder

    def launch(self, game_id):
        entry = self.installed().get(game_id) or fail(f"Game {game_id} is not installed")
        subprocess.Popen([os.path.join(entry["path"], entry["executable"])], cwd=entry["path"],
                         stdin=subprocess.DEVNULL, stdout=subprocess.DEVNULL, stderr=subprocess.DEVNULL,
                         start_new_session=True)
        return self.game(game_id)

    def uninstall(self, game_id):
        installed = self.installed()
        entry = installed.pop(game_id, None) or fail(f"Game {game_id} is not installed")
        shutil.rmtree(entry["path"], ignore_errors=True)
        self.save("installed.json", installed)
        return self.game(game_id)
