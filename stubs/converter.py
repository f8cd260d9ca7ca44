#!/usr/bin/env python3
# Stand-in for the DRT to AAF converter and its licence check, which no package served here
# provides. It answers only the calls that ConverterWindow makes. It writes no AAF: its output is
# a plain-text record of the timeline and the options asked for. Its licence check always refuses.
import argparse, hashlib, json, os, sys

TEXTS = {
    "refused": ("This activation code was refused.", "Šis aktyvavimo kodas atmestas."),
    "read": ("Cannot read the DRT file: %s", "Nepavyko perskaityti DRT failo: %s"),
    "write": ("Cannot write the output: %s", "Nepavyko įrašyti išvesties: %s"),
    "reading": ("Reading %s", "Skaitomas %s"),
    "written": ("Record written to %s", "Įrašas išsaugotas: %s"),
    "verified": ("Record read back and verified.", "Įrašas perskaitytas ir patikrintas."),
}


def main():
    for stream in (sys.stdout, sys.stderr): stream.reconfigure(encoding="utf-8")
    parser = argparse.ArgumentParser()
    parser.add_argument("--license-status", action="store_true")
    parser.add_argument("--activate-code-stdin", action="store_true")
    parser.add_argument("--lang", choices=("en", "lt"), default="en")
    parser.add_argument("--drt")
    parser.add_argument("--progress", action="store_true")
    parser.add_argument("--mode", choices=("embedded-bwf", "linked-bwf", "embedded-pcm"))
    parser.add_argument("--full-source", action="store_true")
    parser.add_argument("--mono-layout", action="store_true")
    parser.add_argument("--handles")
    parser.add_argument("--output")
    args = parser.parse_args()
    text = lambda key: TEXTS[key][args.lang == "lt"]
    say = lambda line: print(line, flush=True)
    if args.license_status:
        say(json.dumps({"activated": False}))
        return 0
    if args.activate_code_stdin:
        sys.stdin.read()
        print(text("refused"), file=sys.stderr)
        return 1
    if not (args.drt and args.mode and args.handles and args.output): parser.error("--drt, --mode, --handles and --output are required")
    say(text("reading") % args.drt)
    digest, done = hashlib.sha256(), 0
    try:
        with open(args.drt, "rb") as source:
            size = os.fstat(source.fileno()).st_size
            for block in iter(lambda: source.read(65536), b""):
                digest.update(block); done += len(block)
                if args.progress: say("[progress:%d]" % (100 * done // max(size, done)))
    except OSError as error:
        print(text("read") % error, file=sys.stderr)
        return 1
    if args.progress and not done: say("[progress:100]")
    yes = lambda flag: "yes" if flag else "no"
    record = ("Plain-text record of the converter stand-in; this is not AAF.\ntimeline: %s\nsize: %d\nsha256: %s\nmode: %s\nfull source: %s\nmono layout: %s\nhandles: %s\n"
              % (os.path.basename(args.drt), done, digest.hexdigest(), args.mode, yes(args.full_source), yes(args.mono_layout), args.handles))
    say("[stage:encoding]")
    try:
        with open(args.output, "w", encoding="utf-8") as output: output.write(record)
        say(text("written") % args.output)
        say("[stage:verify]")
        with open(args.output, encoding="utf-8") as written:
            if written.read() != record: raise OSError("the record read back differs")
    except OSError as error:
        print(text("write") % error, file=sys.stderr)
        return 1
    say(text("verified"))
    return 0


if __name__ == "__main__":
    sys.exit(main())
