// Stand-in for Mitsubishi's MX Component COM driver (ActUtlTypeLib). There is no COM here, so
// nothing implements it: it only lets Comm_MXComponent compile.

namespace ActUtlTypeLib
{
    /// <summary>
    /// The driver's calls that Comm_MXComponent makes; each returns 0 on success.
    /// </summary>
    public interface ActUtlType
    {
        int ActLogicalStationNumber { get; set; }

        int Open();

        int Close();

        int ReadDeviceBlock2(string szDevice, int lSize, out short lpsData);

        int WriteDeviceBlock2(string szDevice, int lSize, ref short lpsData);
    }
}
