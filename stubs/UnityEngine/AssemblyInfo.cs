// Lets the tests drive the stand-in's host side (devices, UI probe, lifecycle).
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("LidarGame.Tests")]
