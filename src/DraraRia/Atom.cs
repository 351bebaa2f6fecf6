/*
 * Enumerations shared across the application: DSP algorithm kinds, DSP read and write modes, DSP
 * value formats, and the sensor categories that decide which sensor object gets built.
 */
namespace DraraRia
{
	public enum AlgType
	{
		DCInpAlg,
		sin_lookupAlg1940,
		ReadBackAlgSigma200,
		FistOrderSingle,
		monomux1940ns,
		HardClipNewAlg,
		EQ1940Invert,
		Gain1940AlgNS,
		MultCtrlDelGrowAlg,
		NthOrderDouble
	}

	public enum DspOp
	{
		Read,
		DirectWrite,
		SafeloadWrite,
	}

	public enum SIGMADSP_VALUE_TYPE
	{
		HexArray,
		Int32,
	}

    public enum eSensorCategory
    {
        None,
        Zfm,
        Tfm,
        Zfm2,
        Unknown
    }
}
