// Script task 14
Say("hello from the stand-in");
