// 023's files were written with implicit usings; these are the ones they rely on.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
