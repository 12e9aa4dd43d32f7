/*
 * Stand-in for the native licence library (Cerberus), not the library itself: its checkSim
 * always refuses, whatever it is asked. No setting, file, variable or date makes it allow.
 */
const char *checkSim(const char *request)
{
	(void)request;
	return "<CHECK_SIM_RESPONSE><RETURN_CODE>2</RETURN_CODE><ACTIVE>false</ACTIVE>"
		"<UPDATE>false</UPDATE></CHECK_SIM_RESPONSE>";
}
