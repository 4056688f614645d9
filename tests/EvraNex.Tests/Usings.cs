global using Xunit;
global using EvraNex.Core;
