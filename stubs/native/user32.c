/* Stand-in of the Windows library user32 (not the real one): the one call that the mod imports.
   No button is ever held here. */
short GetAsyncKeyState(int vk) { (void)vk; return 0; }
