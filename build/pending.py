#!/usr/bin/env python3
"""Recompute src/Pending.props: start from the given list (or, with --fresh, from nothing), build,
leave out every file that has an error, repeat until the build passes. The first C#-only round hands
the compiler's command line to build/fixpoint (Roslyn, in process), which finds the whole set at
once. usage: python3 build/pending.py [--fresh] [--slow]; run from the repo root. It also writes
the first error of each file left out to /tmp/why-<folder>.tsv."""
import os, re, subprocess, sys
root = os.getcwd()
src = os.path.join(root, 'src')
props = os.path.join(src, 'Pending.props')
fresh = '--fresh' in sys.argv

def read_props():
    out = set()
    if os.path.exists(props):
        for m in re.finditer(r'<(Compile|Page) Remove="([^"]+)"', open(props).read()):
            out.add((m.group(1), m.group(2)))
    return out

def write_props(items):
    lines = ['<Project>', '  <!-- First-commit files that do not compile yet, one a line. -->', '  <ItemGroup>']
    for kind, path in sorted(items, key=lambda x: (x[1].lower(), x[0])):
        lines.append(f'    <{kind} Remove="{path}" />')
    lines += ['  </ItemGroup>', '</Project>', '']
    open(props, 'w').write('\n'.join(lines))

subprocess.run(['dotnet', 'restore', 'OBLAREX.sln', '-v:q'], cwd=root, capture_output=True)
items = set() if fresh else read_props()
write_props(items)
err_re = re.compile(r'^(.*?)\((\d+),(\d+)\): error ([A-Z]+\d+)')
rnd = 0
use_fixpoint = '--slow' not in sys.argv
FIXPOINT = '/tmp/fixpoint-bin/fixpoint.dll'
if not os.path.exists(FIXPOINT):
    subprocess.run(['dotnet', 'build', os.path.join(root, 'build', 'fixpoint'), '-o', os.path.dirname(FIXPOINT), '-v:q'], capture_output=True)
while True:
    rnd += 1
    p = subprocess.run(['dotnet', 'build', 'src/OBLAREX.csproj', '--no-restore', '-v:q', '-nologo', '-clp:NoSummary'],
                       capture_output=True, text=True, cwd=root)
    errs = set()
    for line in p.stdout.splitlines():
        m = err_re.match(line.strip())
        if m:
            errs.add(m.group(1))
    if p.returncode == 0:
        print(f'round {rnd}: build ok, {len(items)} items pending'); break
    if use_fixpoint and not any(e.endswith('.xaml') for e in errs):
        # C# errors only: find the whole fixed point in-process (Roslyn), then verify with MSBuild.
        use_fixpoint = False
        d = subprocess.run(['dotnet', 'build', 'src/OBLAREX.csproj', '--no-restore', '-v:d', '-nologo'],
                           capture_output=True, text=True, cwd=root)
        line = next((l.strip() for l in d.stdout.splitlines() if '/bincore/csc ' in l and '/noconfig' in l), None)
        if line:
            open('/tmp/csc-%d.txt' % os.getpid(), 'w').write(line)
            fp = subprocess.run(['dotnet', FIXPOINT, '/tmp/csc-%d.txt' % os.getpid()], capture_output=True, text=True, cwd=src,
                                env=dict(os.environ, FP_WHY='/tmp/why-%s.tsv' % os.path.basename(root)))
            new = set()
            for f in fp.stdout.split():
                if '/obj/' in f and f.endswith('.g.cs'):
                    base = os.path.basename(f)[:-5]
                    for dp, _, fns in os.walk(src):
                        if '/obj' in dp or '/bin' in dp: continue
                        for fn in fns:
                            if fn.lower() == (base + '.xaml').lower():
                                c = os.path.relpath(os.path.join(dp, fn), src).replace('/', '\\')
                                new.add(('Page', c)); new.add(('Compile', c + '.cs'))
                    continue
                r = os.path.relpath(f, src)
                if r.startswith('..'): continue
                r = r.replace('/', '\\')
                new.add(('Compile', r))
                if r.endswith('.xaml.cs') and os.path.exists(os.path.join(src, r[:-3].replace('\\', '/'))):
                    new.add(('Page', r[:-3]))
            items |= new
            write_props(items)
            print(f'round {rnd}: fixpoint: pending -> {len(items)}', flush=True)
            continue
    if not errs:
        print(p.stdout[-3000:]); sys.exit('build failed without file errors')
    new = set()
    for f in errs:
        f = os.path.relpath(os.path.abspath(f), src)
        if f.startswith('..'):
            print('error outside src:', f); continue
        if f.startswith('obj') or f.endswith('.g.cs') or f.endswith('.g.i.cs'):
            base = os.path.basename(f).split('.g.')[0]
            cands = [os.path.relpath(os.path.join(dp, fn), src) for dp, _, fns in os.walk(src) for fn in fns
                     if fn == base + '.xaml' and '/obj' not in dp]
            for c in cands:
                new.add(('Page', c)); new.add(('Compile', c + '.cs'))
            continue
        f = f.replace('/', '\\')
        if f.endswith('.xaml'):
            new.add(('Page', f))
            if os.path.exists(os.path.join(src, f.replace('\\', '/') + '.cs')): new.add(('Compile', f + '.cs'))
        else:
            new.add(('Compile', f))
            if f.endswith('.xaml.cs') and os.path.exists(os.path.join(src, f[:-3].replace('\\', '/'))):
                new.add(('Page', f[:-3]))
    new = {(k, v.replace('/', '\\')) for k, v in new}
    before = len(items)
    items |= new
    write_props(items)
    print(f'round {rnd}: {len(errs)} files with errors, pending {before} -> {len(items)}', flush=True)
    if len(items) == before:
        print(p.stdout[-3000:]); sys.exit('no progress')
