#!/usr/bin/env python3
# Stand-in for the part of the WinUI XAML compiler that the C# build needs, for the Linux build only.
# For each .xaml with x:Class it writes a partial class with a field per x:Name (outside DataTemplates),
# an empty InitializeComponent(), and a never-called method that attaches every event handler named in
# the XAML to its element's real event, so a missing or mistyped handler fails the build.
# Usage: xaml_partials.py OUTPUT_DIR FILE.xaml...
import os, sys
import xml.etree.ElementTree as ET

PRESENTATION = 'http://schemas.microsoft.com/winfx/2006/xaml/presentation'
X = '{http://schemas.microsoft.com/winfx/2006/xaml}'
EVENTS = {'Click', 'Checked', 'Unchecked', 'Loaded', 'Unloaded', 'Tapped', 'DoubleTapped', 'TextChanged',
          'KeyDown', 'KeyUp', 'Toggled', 'SelectionChanged', 'ValueChanged', 'PointerPressed',
          'PointerReleased', 'PointerEntered', 'PointerExited', 'GotFocus', 'LostFocus', 'SizeChanged'}
NAMESPACES = {'Ellipse': 'Microsoft.UI.Xaml.Shapes', 'Rectangle': 'Microsoft.UI.Xaml.Shapes',
              'ImageBrush': 'Microsoft.UI.Xaml.Media'}


def type_of(tag):
    ns, name = tag[1:].split('}', 1)
    if ns.startswith('using:'):
        return f'global::{ns[6:]}.{name}'
    if ns == PRESENTATION:
        return f'global::{NAMESPACES.get(name, "Microsoft.UI.Xaml.Controls")}.{name}'
    raise SystemExit(f'unknown XAML namespace {ns} for {name}')


def walk(element, root, in_template, fields, hooks):
    local = element.tag.split('}', 1)[-1]
    if '.' in local:  # a property element such as Grid.RowDefinitions
        for child in element:
            walk(child, root, in_template, fields, hooks)
        return
    in_template = in_template or local == 'DataTemplate'
    name = element.get(X + 'Name')
    if name and not in_template and element is not root:
        fields.append((type_of(element.tag), name))
    for attribute, value in element.attrib.items():
        if attribute in EVENTS:
            if element is root:
                target = 'this'
            elif name and not in_template:
                target = name
            else:
                target = f'(({type_of(element.tag)})null)'
            hooks.append(f'{target}.{attribute} += {value};')
    for child in element:
        walk(child, root, in_template, fields, hooks)


def generate(path):
    root = ET.parse(path).getroot()
    full = root.get(X + 'Class')
    if not full:
        return None
    namespace, cls = full.rsplit('.', 1)
    fields, hooks = [], []
    walk(root, root, False, fields, hooks)
    lines = [f'// Generated from {os.path.basename(path)} by stubs/Xaml/xaml_partials.py for the Linux build.',
             '#nullable disable', f'namespace {namespace}', '{', f'    partial class {cls}', '    {']
    lines += [f'        private {t} {n};' for t, n in fields]
    lines += ['        public void InitializeComponent() { }', '',
              '        private void AttachXamlEvents()', '        {']
    lines += [f'            {h}' for h in hooks]
    lines += ['        }', '    }', '}', '']
    return cls, '\n'.join(lines)


def main():
    out = sys.argv[1]
    os.makedirs(out, exist_ok=True)
    for old in os.listdir(out):  # a page that was removed leaves nothing behind
        if old.endswith('.g.cs'):
            os.remove(os.path.join(out, old))
    for path in sys.argv[2:]:
        result = generate(path)
        if result:
            with open(os.path.join(out, result[0] + '.g.cs'), 'w') as f:
                f.write(result[1])


main()
