// Part 007's files were written with implicit usings; only these (safe for every part) are used.
global using System;
global using System.Collections.Generic;
global using System.IO;
global using System.Linq;
