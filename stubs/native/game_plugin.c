/*
 * Placeholder for the game's native simulator module, game_plugin.dll. It only has to exist as a
 * module of the process, with a base address; the stand-in match scene loads it, and the match
 * tick function the plug-in hooks lives at an offset from that base in the stand-in's code table.
 */
void game_plugin_placeholder(void)
{
}
