/*
 * Finds the host's private or loopback IPv4 addresses and picks the one the SMTP listener binds
 * to. LocalAddresses gathers candidates from interfaces that are up. Select accepts an explicit
 * address only if it is also in that list; otherwise it prints a numbered list and reads a 1-based
 * choice when running interactively.
 */
using System.Net;
using System.Net.NetworkInformation;
using EvmeTec.Policy;

namespace EvmeTec.Operations;

public static class SetupAddressSelection
{
    public static IReadOnlyList<IPAddress> LocalAddresses() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(network => network.OperationalStatus == OperationalStatus.Up)
            .SelectMany(network => network.GetIPProperties().UnicastAddresses)
            .Select(address => address.Address)
            .Where(DevicePolicy.IsPrivateOrLoopbackIpv4)
            .Distinct()
            .OrderBy(address => IPAddress.IsLoopback(address) ? 1 : 0)
            .ThenBy(address => address.ToString(), StringComparer.Ordinal)
            .ToArray();

    public static IPAddress Select(
        string? explicitAddress,
        IReadOnlyList<IPAddress> addresses,
        TextReader input,
        TextWriter output,
        bool interactive)
    {
        if (!string.IsNullOrWhiteSpace(explicitAddress))
        {
            if (!IPAddress.TryParse(explicitAddress, out var parsed) || !DevicePolicy.IsPrivateOrLoopbackIpv4(parsed))
            {
                throw new ArgumentException("--listen-address must be a private or loopback IPv4 address.");
            }

            if (!addresses.Contains(parsed))
            {
                throw new ArgumentException(
                    $"--listen-address {parsed} is not assigned to an active local network interface.");
            }

            return parsed;
        }

        // The list is printed before the empty and non-interactive checks, so those errors still
        // appear after the candidates, or after a bare heading when there are none.
        output.WriteLine("Available private or loopback IPv4 addresses:");
        for (var index = 0; index < addresses.Count; index++)
        {
            output.WriteLine($"  {index + 1}. {addresses[index]}");
        }

        if (addresses.Count == 0)
        {
            throw new InvalidOperationException("No active private or loopback IPv4 address was found.");
        }

        if (!interactive)
        {
            throw new ArgumentException("Select an address explicitly with --listen-address PRIVATE_IPV4.");
        }

        output.Write("Select SMTP listen address: ");
        // A blank, non-numeric or out-of-range reply throws instead of asking again; a reply of 2
        // returns addresses[1].
        if (!int.TryParse(input.ReadLine(), out var selectedIndex) ||
            selectedIndex < 1 ||
            selectedIndex > addresses.Count)
        {
            throw new ArgumentException("The SMTP listen-address selection was invalid.");
        }

        return addresses[selectedIndex - 1];
    }
}
