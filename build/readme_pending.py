#!/usr/bin/env python3
"""Rewrite README's section of files left out of the build from src/Pending.props and the reasons
that pending.py's fixpoint run wrote to /tmp/why-<dir>.tsv. Run from the repo root, after build/pending.py."""
import os, re
root = os.getcwd(); src = os.path.join(root, 'src')
why = {}
p = '/tmp/why-%s.tsv' % os.path.basename(root)
if os.path.exists(p):
    for line in open(p):
        f, _, w = line.rstrip('\n').partition('\t')
        why[os.path.relpath(f, src).replace('\\', '/')] = w
items = re.findall(r'<Compile Remove="([^"]+)"', open(os.path.join(src, 'Pending.props')).read())
out = []
for it in sorted(items, key=str.lower):
    rel = it.replace('\\', '/')
    w = why.get(rel, '') or 'does not compile once the files above are left out'
    w = re.sub(r'\s+', ' ', w)
    if len(w) > 150: w = w[:147] + '...'
    out.append(f'- `src/{rel}`: {w}')
readme = open('README.md').read()
head = readme.split('## First-commit files left out of the build')[0]
section = """## First-commit files left out of the build

`src/Pending.props` lists the files that do not compile yet (`<Compile Remove>`, and `<Page Remove>`
for their XAML); each comes off the list as the classes and members it needs arrive. Most of them
wait, directly or through another file, on the sale screen's view model `ShopTabsViewModel` (one
class in 56 parts), which does not compile yet. Left out on purpose:

- `src/Views/LayoutSheetDialog.xaml.cs`: repeats the constructor of `LayoutSheetDialogView` under a
  name that nothing opens; the code opens `LayoutSheetDialogView`.

Each file still on the list, with the first error the compiler gives for it:

""" + '\n'.join(out) + '\n'
open('README.md', 'w').write(head + section)
print(len(out), 'files listed')
