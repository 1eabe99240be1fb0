# Stand-in for the ComfyUI-Maverick panel that the installer embeds (resource maverick_ns.zip).
from .maverick import NODE_CLASS_MAPPINGS

WEB_DIRECTORY = "./web"
__all__ = ["NODE_CLASS_MAPPINGS", "WEB_DIRECTORY"]
