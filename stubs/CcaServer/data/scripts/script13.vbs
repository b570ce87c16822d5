MsgBox "Script task 13: hello from the stand-in"
