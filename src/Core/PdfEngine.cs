using System;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Exceptions;
using Docnet.Core.Models;

namespace PdfCentral.Core;

public enum PageLayout { Single, Facing, FacingCover }
public enum PageTone { Normal, Night, Sepia }
