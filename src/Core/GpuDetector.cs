/*
 * Lists the machine's hardware graphics adapters by calling DXGI directly through COM vtable slots
 * instead of a wrapper library. A factory is created, and adapters are enumerated by index until
 * DXGI reports none are left. Each adapter's description is read and the adapter is released.
 * Software adapters are dropped, and the rest are sorted with the most dedicated memory first.
 */
using System.Runtime.InteropServices;

namespace BelraRex.Core;

public sealed record GpuInfo(string Name, ulong DedicatedBytes, ulong SharedBytes) {
    const double GiB = 1024.0 * 1024 * 1024;
    /// <summary>
    /// Below 512 MiB of dedicated memory the GPU is labelled integrated and shows shared memory.
    /// For example, 8 GiB shared gives "hasta 8 GB compartidos", while 6 GiB dedicated gives "6 GB
    /// dedicados".
    /// </summary>
    public string MemoryLabel => DedicatedBytes < 512UL * 1024 * 1024 ? $"Gráficos integrados · hasta {SharedBytes / GiB:0.#} GB compartidos" : $"{DedicatedBytes / GiB:0.#} GB dedicados";
}

public static class GpuDetector {
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct AdapterDescription {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId, DeviceId, SubSysId, Revision;
        public nuint DedicatedVideoMemory, DedicatedSystemMemory, SharedSystemMemory;
        public long Luid;
        public uint Flags;
    }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int EnumAdapters1(nint self, uint index, out nint adapter);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)] delegate int GetDesc1(nint self, out AdapterDescription description);
    [DllImport("dxgi.dll")] static extern int CreateDXGIFactory1(ref Guid iid, out nint factory);
    const int EnumAdapters1Slot = 12, GetDesc1Slot = 10; const uint SoftwareAdapterFlag = 2;
    const int AdapterNotFound = unchecked((int)0x887A0002);
    /// <summary>
    /// The first pointer-sized value of a COM object is its vtable. The function pointer is read at
    /// slot times the pointer size.
    /// </summary>
    static T Method<T>(nint instance, int slot) where T : Delegate { var vtable = Marshal.ReadIntPtr(instance); var method = Marshal.ReadIntPtr(vtable, slot * nint.Size); return Marshal.GetDelegateForFunctionPointer<T>(method); }

    public static IReadOnlyList<GpuInfo> Detect() {
        var result = new List<GpuInfo>();
        var factoryId = new Guid("770aae78-f26f-4dba-a829-253c83d1b387");
        Marshal.ThrowExceptionForHR(CreateDXGIFactory1(ref factoryId, out var factory));
        try {
            var enumAdapters = Method<EnumAdapters1>(factory, EnumAdapters1Slot);
            for (uint index = 0; ; index++) {
                var status = enumAdapters(factory, index, out var adapter);
                // This status is the normal end of the loop. Any other failure code is raised as
                // an exception.
                if (status == AdapterNotFound) break;
                Marshal.ThrowExceptionForHR(status);
                try {
                    var getDescription = Method<GetDesc1>(adapter, GetDesc1Slot);
                    Marshal.ThrowExceptionForHR(getDescription(adapter, out var description));
                    if ((description.Flags & SoftwareAdapterFlag) == 0) result.Add(new(description.Description.Trim(), description.DedicatedVideoMemory, description.SharedSystemMemory));
                } finally { Marshal.Release(adapter); }
            }
        } finally { Marshal.Release(factory); }
        return [.. result.OrderByDescending(g => g.DedicatedBytes)];
    }
}
