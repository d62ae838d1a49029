// Test-only: some WPF-free files of src/ open WPF, printing and SharpVectors namespaces in their using lines
// although the linked code uses none of their types. These empty declarations let those lines compile on net10.0.
namespace System.Windows.Controls { }
namespace System.Windows.Documents { }
namespace System.Windows.Ink { }
namespace System.Windows.Input { }
namespace System.Windows.Interop { }
namespace System.Windows.Markup { }
namespace System.Windows.Media.Imaging { }
namespace System.Windows.Shapes { }
namespace System.Printing { }
namespace SharpVectors.Converters { }
namespace SharpVectors.Renderers.Wpf { }
