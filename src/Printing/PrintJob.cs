using System.Windows;
using System.Windows.Controls;
using PdfCentral.Core;
using Fluent;

namespace PdfCentral.Printing;

public enum PrintContent { DocumentOnly, DocumentAndMarkup }
public enum PrintScaleMode { None, FitToMargins, ReduceToMargins, Custom }
public enum PrintRangeMode { AllPages, CurrentPage, CustomRange }
public enum PrintSubset { All, OddOnly, EvenOnly }
public enum PrintOrientation { Auto, Portrait, Landscape }
