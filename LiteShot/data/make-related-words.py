#!/usr/bin/env python3
"""Builds related-words.gz, the word hierarchy RelatedWords.Load reads, from WordNet's nouns.

Input: Debian's wordnet-base (/usr/share/wordnet/data.noun and index.noun); WordNet's licence is
in the copyright file beside this script. Output, gzip UTF-8 with \\n lines:
  a header line;
  "# N", the number of senses (noun synsets, in data.noun order);
  N lines, sense i's parent senses (its @ and @i pointers) comma-separated, empty for a root;
  a separator line;
  "word<TAB>sense,sense,..." for each single lowercase word of index.noun (no "_"), its senses
  in index.noun order, up to the end of the file with no blank line.
Run: python3 make-related-words.py  (writes related-words.gz next to this script)
"""
import gzip
import os

WORDNET = "/usr/share/wordnet"
HERE = os.path.dirname(os.path.abspath(__file__))


def records(name):
    # Lines starting with two spaces are the licence header.
    with open(os.path.join(WORDNET, name), encoding="utf-8") as f:
        for line in f:
            if not line.startswith("  "):
                yield line.split(" | ")[0].split()


def main():
    synsets = list(records("data.noun"))
    index = {fields[0]: i for i, fields in enumerate(synsets)}

    parents = []
    for fields in synsets:
        words = int(fields[3], 16)
        at = 4 + 2 * words
        pointers = int(fields[at])
        ups = []
        for p in range(pointers):
            symbol, offset, pos = fields[at + 1 + 4 * p: at + 4 + 4 * p]
            if symbol in ("@", "@i") and pos == "n":
                ups.append(str(index[offset]))
        parents.append(",".join(ups))

    vocabulary = []
    for fields in records("index.noun"):
        lemma = fields[0]
        if "_" in lemma or lemma != lemma.lower():
            continue
        # lemma pos synset_cnt p_cnt [ptr_symbol...] sense_cnt tagsense_cnt synset_offset...
        count = int(fields[2])
        offsets = fields[-count:]
        vocabulary.append(lemma + "\t" + ",".join(str(index[o]) for o in offsets))

    lines = ["LiteShot related words: WordNet 3.0 noun hypernyms (see copyright)",
             "# %d" % len(parents)] + parents + ["# words"] + vocabulary
    with gzip.GzipFile(os.path.join(HERE, "related-words.gz"), "wb", 9, mtime=0) as out:
        out.write("\n".join(lines).encode("utf-8"))


if __name__ == "__main__":
    main()
