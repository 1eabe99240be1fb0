// Stand-in for the ComfyUI-Maverick panel that the installer embeds (resource maverick_ns.zip).
