namespace CaldeVio.Rendering;
internal static class RenderingNamespaceMarker { }
