/*
 * Declares shared types for the Windows service: Apply/Restore switches for NAT, relay and
 * direct-peer bypass routes and the client leak guard, choices for client failover and traffic
 * scope, and a contract for Authenticode checks on files.
 */
using System.Runtime.Intrinsics.Arm;
using System.Runtime.Intrinsics.X86;
using System.IO.Pipes;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;

namespace PritaLio.WindowsService;

enum WindowsNatAction { Apply, Restore }
enum RelayBypassRouteAction { Apply, Restore }
enum DirectPeerBypassRouteAction { Apply, Restore }
enum ClientLeakGuardAction { Apply, Restore }
enum ClientFailoverMode { AutoFallback, LeakProtection }
enum ClientTrafficMode { WholeDevice, Aion2Only }
/// <summary>
/// Verify takes a file path and returns an AuthenticodeIdentity for the file at that path.
/// </summary>
interface IAuthenticodeVerifier { AuthenticodeIdentity Verify(string path); }
