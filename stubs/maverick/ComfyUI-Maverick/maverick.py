# Stand-in for the ComfyUI-Maverick panel that the installer embeds (resource maverick_ns.zip):
# a node package with no nodes, just what ComfyUI needs to load it.
NODE_CLASS_MAPPINGS = {}
