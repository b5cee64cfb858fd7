<?php
// Stand-in: the web app's per-install encryption key (the real app is not part of this repository).
return 'placeholder-key';
